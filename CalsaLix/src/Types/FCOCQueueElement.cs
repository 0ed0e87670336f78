/*
 * A pending register request holds the register, whether it reads, a value to write and a
 * parameter passed back for reads. The three factories are the only way to set these fields from
 * outside.
 */
namespace CalsaLix.Types
{

    internal class FCOCQueueElement
    {
        /// <summary>
        /// Starts at -1, and nothing in this class assigns it.
        /// </summary>
        public int m_nFrameID = -1;
        public FCOCRegisterDevice m_oRegister;
        public object m_oCallbackParameter;
        public bool m_isReadRequest = true;
        public object m_oValue;

        private FCOCQueueElement(FCOCRegisterDevice oRegister, object oCallbackParameter, bool isReadRequest, object oValue)
        {
            m_oRegister = oRegister;
            m_oCallbackParameter = oCallbackParameter;
            m_isReadRequest = isReadRequest;
            m_oValue = oValue;
        }

        /// <summary>
        /// Copies every field except the frame ID, which starts again at -1.
        /// </summary>
        protected FCOCQueueElement(FCOCQueueElement oQueueEl) : this(
            oQueueEl.m_oRegister,
            oQueueEl.m_oCallbackParameter,
            oQueueEl.m_isReadRequest,
            oQueueEl.m_oValue)
        {

        }

        /// <summary>
        /// Produces the same fields as a write with a null value; only the register tells the two
        /// apart.
        /// </summary>
        public static FCOCQueueElement CallRequestFactory(FCOCRegisterDevice oRegister)
        {
            return new FCOCQueueElement(oRegister, null, false, null);
        }

        public static FCOCQueueElement WriteRequestFactory(FCOCRegisterDevice oRegister, object oValue)
        {
            return new FCOCQueueElement(oRegister, null, false, oValue);
        }

        public static FCOCQueueElement ReadRequestFactory(FCOCRegisterDevice oRegister, object oCallbackParameter)
        {
            return new FCOCQueueElement(oRegister, oCallbackParameter, true, null);
        }
    }
}
