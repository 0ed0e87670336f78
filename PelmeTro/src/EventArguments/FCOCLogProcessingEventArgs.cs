/*
 * Carries a download status and a progress fraction for log processing; setting Progress clamps
 * the stored value to the range 0 to 1.
 */
using PelmeTro.Enums;
using System;

namespace PelmeTro.EventArguments
{
   public class FCOCLogProcessingEventArgs
   {
      private float m_fProgress = 0f;
      public FCOEDownloadStatus Status { get; set; }

      public float Progress
      {
         get
         {
            return m_fProgress;
         }

         // Example: 1.4 is stored as 1 and -0.2 as 0; NaN fails both tests and is kept as is.
         set
         {
            m_fProgress = value;
            if (m_fProgress > 1)
            {
               m_fProgress = 1;
            }

            if (m_fProgress < 0)
            {
               m_fProgress = 0;
            }

         }
      }
   }
}
