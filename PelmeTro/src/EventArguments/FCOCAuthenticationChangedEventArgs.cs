/*
 * Event data holding a single settable IsAuthenticated flag; the constructor adds nothing to the
 * EventArgs base.
 */
using System;
using System.Runtime.CompilerServices;

namespace PelmeTro.EventArguments
{
   public class FCOCAuthenticationChangedEventArgs : EventArgs
   {
      public bool IsAuthenticated { get; set; }

      public FCOCAuthenticationChangedEventArgs(): base()
      {
      }
   }
}
