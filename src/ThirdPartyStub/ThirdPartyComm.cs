/*
 * Defines a communication class whose constructor and methods ignore their arguments and keep no
 * state, so they may be called in any order.
 */
using System.Collections.Generic;

namespace ThirdPartyStub {
    public class ThirdPartyComm {
        public ThirdPartyComm(object commInt) { }
        public void onUpdate() { }

        public void setActiveState(bool state) { }

        public void onHandleCommand(int component, int command, int reqId,
            int arg1, int arg2, Dictionary<string, object> data) { }

        /// <summary>
        /// Always returns false, reporting every command as unhandled.
        /// </summary>
        public bool handleExternalComponentCommand(int component, int command, int reqId,
            int arg1, int arg2, Dictionary<string, object> data) { return false; }
    }
}
