/*
 * Near-field device for an RF IDeas reader. The constructor wires up RFIdeasDeviceInterface, a 200
 * ms poll and unlimited open retries, then starts it on its own thread. OnDataRead turns the
 * eight-byte ID into a number and drops repeats of the last ID. It then splits off or strips the
 * facility code as the reader is configured, adds the result and navigates.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices
{
    internal class RFIdeasDevice : KioNearFieldDevice
    {

        /// <summary>
        /// -1 means no card is held; the interface resets it after idle polls or on close.
        /// </summary>
        internal long _lastId = -1;

        public RFIdeasDevice(Device devSetts)
            : base(devSetts)
        {
            MaxOpenRetries = int.MaxValue;
            Interface = new RFIdeasDeviceInterface(this);
            PollMs = 200;
            StartOnThread();
        }

        public override void OnDataRead(byte[] data, int len)
        {
            long incomingId = BitConverter.ToInt64(data, 0);

            if (incomingId == _lastId)
            {
                return;
            }

            _lastId = incomingId;

            int idBits = RFIDeas_pcProxAPI.pcProxDLLAPI.getIDBitCnts_iIDBitCnt();
            bool stripFac = (RFIDeas_pcProxAPI.pcProxDLLAPI.getCfgFlags_bStripFac() != 0);
            bool extractFac = (RFIDeas_pcProxAPI.pcProxDLLAPI.getCfgFlags_bSndFac() != 0);

            //Get Facility Id
            long facId = incomingId >> idBits;

            //Remove facility Id if desired
            if (stripFac)
            {
                // XOR clears only the facility bits above idBits. For example, with idBits 16 and
                // ID 0x12ABCD, facId is 0x12 and the ID becomes 0xABCD.
                incomingId ^= (facId << idBits);
            }
            
            JObject jdata = new JObject();

            jdata.Add("Id", incomingId.ToString());

            if (extractFac)
            {
                jdata.Add("FAC", facId.ToString());
            }

            AddData(jdata);
            DataNav();
        }
    }

}
