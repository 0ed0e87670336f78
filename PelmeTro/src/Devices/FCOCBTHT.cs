/*
 * Declares an empty public class whose only member is a constructor that does nothing.
 */
using PelmeTro.Enums;
using PelmeTro.Exceptions;
using PelmeTro.Interfaces;
using PelmeTro.Resources;
using PelmeTro.Types;
using ZenmeRel;
using ZenmeRel.Interfaces;

namespace PelmeTro.Devices
{
    public class FCOCBTHT
    {
        public FCOCBTHT()
        {
        }
    }
}
