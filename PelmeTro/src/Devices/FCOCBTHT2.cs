using PelmeTro.Enums;
using PelmeTro.EventArguments;
using PelmeTro.Exceptions;
using PelmeTro.Interfaces;
using PelmeTro.Types;
using PelmeTro.Resources;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ZenmeRel.Interfaces;

namespace PelmeTro.Devices
{
   /// <summary>
   /// THEye remote control device management (from company THEye BTHT2)
   /// </summary>
   public class FCOCBTHT2
   {
      /// <summary>
      /// The class holds no members beyond this empty constructor, so creating an instance has no
      /// effect.
      /// </summary>
      public FCOCBTHT2()
      {
      }
   }
}
