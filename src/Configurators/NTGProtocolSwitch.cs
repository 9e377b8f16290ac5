/*
 * Calls the configurator's ChangeToNTGCommunication on construction, keeping its result and the
 * master-mode flag it returns, and on Dispose calls ChangeToFunLineCommunication with that flag
 * only if the change was reported, so a using block scopes the switch.
 */
using System;
using LORRIVEX.Comms.Devices;
using LORRIVEX.Comms;

namespace LORRIVEX.Comms.DeviceConfiguration.Configurators
{
    public class NTGProtocolSwitch : IDisposable
    {
        #region Data Members

        private NTGConfigurator _configurator;
        private bool _protocolWasChanged=false;
        private bool _terminalWasInMasterMode = false;

        #endregion Data Members

        public bool ProtocolWasChanged { get { return _protocolWasChanged; } }

        public NTGProtocolSwitch(NTGConfigurator configurator)
        {
            _configurator = configurator;

            _protocolWasChanged = _configurator.ChangeToNTGCommunication(out _terminalWasInMasterMode);
        }
        public void Dispose()
        {
            // With no reported change, Dispose makes no call at all.
            if (_protocolWasChanged)
            {
                _configurator.ChangeToFunLineCommunication(_terminalWasInMasterMode);
            }
        }
    }
}
