/*
 * Event data holding a string array; the size warning passes text, then caption.
 */
using System;

namespace ZenmeRel
{
    public class FCOCStringArrayEventArgs : EventArgs
    {
        public string[] Strings { get; set; }

        public FCOCStringArrayEventArgs(string[] aszStrings)
        {
            this.Strings = aszStrings;
        }
    }
}
