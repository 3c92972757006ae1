/*
 * Sends numbered network commands to a native side and routes the replies back to the caller's
 * callbacks. Each request registers its callback through the base class, gets a request id and
 * sends either plain arguments or a small keyed dictionary. handleCommand matches each reply to
 * its stored callback by that id and treats arg1 == 1 as success. Discovery results go to one
 * stored handler, which startDiscovery sets and stopDiscovery clears.
 */
using NativeComm.components.network;
using System;
using System.Collections.Generic;

namespace NativeComm.components
{
    public class Network : BaseComp
    {
        /// <summary>
        /// Outgoing command codes. The reply codes below are a separate numbering, so STOP_SERVICE
        /// and R_START_DISCOVERY are both 3.
        /// </summary>
        private const int IS_AVAILABLE = 1;
        private const int START_SERVICE = 2;
        private const int STOP_SERVICE = 3;
        private const int START_DISCOVERY = 4;
        private const int STOP_DISCOVERY = 5;

        private const int R_IS_AVAILABLE = 1;
        private const int R_START_SERVICE = 2;
        private const int R_START_DISCOVERY = 3;
        private const int R_ON_DISCOVERY_SERVICE_DATA = 4;

        /// <summary>
        /// Only one handler is kept, so a second startDiscovery call replaces the first handler.
        /// </summary>
        private Action<DiscoveryServiceInfo> onServiceDiscoveryCB;

        public Network(int commId, NComm nComm) : base(commId, nComm)
        {
        }

        public void isAvailable(Action<bool> cb)
        {
            int reqId = addCallbacks(cb);
            send(IS_AVAILABLE, reqId, 0, 0, null);
        }

        public void startService(string type, int port, string name, int gameId, Action<bool> success)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            // Single-letter keys carry type, port, name and game id.
            data["t"] = type;
            data["p"] = port;
            data["n"] = name;
            data["g"] = gameId;

            int reqId = addCallbacks(success);
            send(START_SERVICE, reqId, data);
        }

        public void stopService()
        {
            // Sent with request id 0, and no callback is registered.
            send(STOP_SERVICE, 0);
        }

        public void startDiscovery(string type, Action<bool> success, Action<DiscoveryServiceInfo> onServiceDiscoveryCB)
        {
            // Stored before sending so data pushed right after the start can reach it.
            this.onServiceDiscoveryCB = onServiceDiscoveryCB;
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["t"] = type;

            int reqId = addCallbacks(success);
            send(START_DISCOVERY, reqId, data);
        }

        public void stopDiscovery()
        {
            onServiceDiscoveryCB = null;
            send(STOP_DISCOVERY, 0);
        }

        public override void handleCommand(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
        {
            switch (command)
            {
                case R_IS_AVAILABLE:
                    getCallback<Action<bool>>(reqId, 0).Invoke(arg1 == 1);
                    break;
                case R_START_SERVICE:
                    bool started = arg1 == 1;
                    if (!started)
                    {
                        // A failed start still sends a stop before the caller hears false.
                        stopService();
                    }
                    getCallback<Action<bool>>(reqId, 0).Invoke(started);
                    break;
                case R_START_DISCOVERY:
                    bool success = arg1 == 1;
                    if (!success)
                    {
                        // This also clears the stored handler, so after a failed start no
                        // discovery data is delivered.
                        stopDiscovery();
                    }
                    getCallback<Action<bool>>(reqId, 0).Invoke(success);
                    break;
                case R_ON_DISCOVERY_SERVICE_DATA:
                    if (onServiceDiscoveryCB != null)
                    {
                        // arg1 of 10 passes null to the handler and returns without reading data.
                        if (arg1 == 10)
                        {
                            onServiceDiscoveryCB.Invoke(null);
                            return;
                        }
                        // arg1 of 1 marks a lost service. Any other value except 10 marks a found
                        // one.
                        bool isLost = arg1 == 1;
                        onServiceDiscoveryCB.Invoke(new DiscoveryServiceInfo(isLost, (string)data["n"], (string)data["a"], arg2));
                    }
                    break;
            }
        }
    }
}
