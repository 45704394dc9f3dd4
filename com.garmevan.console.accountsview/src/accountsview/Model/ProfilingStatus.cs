/*
 * Wraps a ProfilingState built from an enum value, a possibly null boxed value or an integer code,
 * and compares instances by that state alone.
 */
using System;
using com.garmevan.console.accountsview.Enums;

namespace com.garmevan.console.accountsview.Model
{
    public class ProfilingStatus
    {
        private readonly ProfilingState _state;
        public ProfilingStatus(ProfilingState state) => this._state = state;

        /// <summary>
        /// Null maps to SameAsClient and a boolean maps to Enabled or Disabled. Any other type
        /// leaves the field at Enabled, the zero enum value.
        /// </summary>
        public ProfilingStatus(object state)
        {
            if (state == null)
                this._state = ProfilingState.SameAsClient;
            else
            {
                if (state is bool)
                    this._state = (Boolean)state ? ProfilingState.Enabled : ProfilingState.Disabled;
            }
        }

        /// <summary>
        /// Code 0 gives Enabled and 1 gives Disabled. Any other number, for example -1 or 2, gives
        /// SameAsClient.
        /// </summary>
        public ProfilingStatus(Int32 state)
        {
            switch (state)
            {
                case 0:
                    this._state = ProfilingState.Enabled;
                    break;
                case 1:
                    this._state = ProfilingState.Disabled;
                    break;
                default:
                    this._state = ProfilingState.SameAsClient;
                    break;
            }
        }

        public override Boolean Equals(object obj)
        {
            // An exact type match is required, so a derived-type instance never equals a base
            // instance.
            if (obj == null || GetType() != obj.GetType())
                return false;
            return this._state == ((ProfilingStatus)obj)._state;
        }
    }
}
