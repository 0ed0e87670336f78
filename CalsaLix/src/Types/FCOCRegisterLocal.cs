/*
 * Keeps a register value in memory and checks it against ExpectedType on every set. When a
 * before-read delegate is present, it also checks on every get. Only the setter raises
 * RegisterUpdatedEvent.
 */
using System;

namespace CalsaLix.Types
{
    internal class FCOCRegisterLocal : FCOCRegisterBase
    {
        private object m_oValue;
        private readonly FCOTBeforeReadDelegate m_oBeforeReadDelegate;

        /// <summary>
        /// Value of a local register.
        /// Exception is thrown if the value is null or not of the expected type.
        /// When a before-read delegate is defined, reading the value refreshes it from that delegate.
        /// </summary>
        public object Value
        {
            get
            {
                // The delegate's result replaces the stored value on each read, without raising
                // the event.
                if (m_oBeforeReadDelegate != null)
                {
                    object oVal = m_oBeforeReadDelegate();
                    // The runtime type must equal ExpectedType exactly, so a convertible value of
                    // another type is rejected.
                    if (oVal == null || oVal.GetType() != ExpectedType)
                    {
                        throw new ArgumentException($"Register value expected a {ExpectedType} type.");
                    }
                    m_oValue = oVal;
                }
                return m_oValue;
            }
            set
            {
                if (value == null || value.GetType() != ExpectedType)
                {
                    throw new ArgumentException($"Register value expected a {ExpectedType} type.");
                }
                m_oValue = value;

                // Raised after the value is stored, even when the new value equals the old one.
                NotifyRegisterUpdated(value);
            }
        }
        public event EventHandler<object> RegisterUpdatedEvent;
        
        public FCOCRegisterLocal(int nAddress, int nSize, Enums.FCOERegisterAccessType eAccessType, Enums.FCOERegisterDataType eDataType, FCOTBeforeReadDelegate oBeforeReadDelegate = null)
            : base(nAddress, nSize, eAccessType, eDataType)
        {

            // Write-only and function registers discard the delegate, so reads just return the
            // last value set, which is null before any set.
            if (AccessType == Enums.FCOERegisterAccessType.R || AccessType == Enums.FCOERegisterAccessType.RW)
            {
                m_oBeforeReadDelegate = oBeforeReadDelegate;
            }
        }


        private void NotifyRegisterUpdated(object oValue)
        {
            if (RegisterUpdatedEvent != null)
            {
                RegisterUpdatedEvent(this, oValue);
            }
        }
    }
}
