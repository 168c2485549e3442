/*
 * Turns upload problems reported elsewhere (rejected trace data, rejected virtual inkspot data and
 * a stalled changeover) into station stops through line control and operator messages through the
 * display service. The constructor resolves the line once through the SPI session. It caches the
 * OID and full path of the line's first and last stations and reads three boolean switches from
 * the application settings. The public methods then use only these cached values. Trace data
 * problems act on the last station, while inkspot and changeover problems act on the first. The
 * display service is optional: each method checks it for null and falls back to a log entry.
 */
using System;
using System.Configuration;
using System.Linq;

// OIB
using Cyretix.As.Oib.DisplayService.Contracts.Data.Types;
using Cyretix.As.Oib.DisplayService.Contracts.Messages;
using Cyretix.As.Oib.SiplacePro.LineControl.Contracts.Messages;
using Cyretix.As.Oib.SiplacePro.Proxy.Business.Objects;
using Cyretix.As.Oib.SiplacePro.Proxy.Types;

namespace Cyretix.As.Oib.Client.CustomExtensions
{
    /// <summary>
    /// Implements operator notifications if problems arise during upload.
    /// </summary>
    public class OperatorNotificationManager
    {
        // field
        private readonly bool _isEnabledTraceDataRejected;
        /// <summary>
        /// Gates the operator message both in VihDataRejected and in ChangeoverDetectionHangup, not
        /// only in the inkspot case.
        /// </summary>
        private readonly bool _isEnabledVihDataRejectedMessage;
        /// <summary>
        /// Gates only the first-station stop in VihDataRejected; it also decides which message
        /// prefix the operator sees there.
        /// </summary>
        private readonly bool _isEnabledVihDataRejectedStationStop;
        private readonly OibLineControlAccess _lineControlAccess;
        private readonly OibDisplayServiceAccess _oibDisplayServiceAccess;
        private readonly OibSpiAccess _oibSpiAccess;
        /// <summary>
        /// The OIDs address line control stops, while the matching full paths below address the
        /// display service; both pairs come from the same station entries in the constructor.
        /// </summary>
        private readonly int _firstStationOid;
        private readonly int _lastStationOid;
        private readonly string _lastStationFullPath;
        private readonly string _firstStationFullPath;

        #region Public methods

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="oibClient">OIB Client object.</param>
        /// <param name="oibSpiAccess">OIB SPI object.</param>
        /// <param name="lineControlAccess">Line Control object.</param>
        /// <param name="oibDisplayServiceAccess">Display Services object.</param>
        public OperatorNotificationManager(OibClient oibClient,
                                           OibSpiAccess oibSpiAccess,
                                           OibLineControlAccess lineControlAccess,
                                           OibDisplayServiceAccess oibDisplayServiceAccess)
        {
            // check incoming objects
            if (oibClient == null)
            {
                // The client is used only for its line path in the SPI lookup below; line control
                // and SPI access are required because the lookup and every stop depend on them.
                throw new ArgumentException("oibClient");
            }

            if (lineControlAccess == null)
            {
                throw new ArgumentException("lineControlAccess");
            }

            if (oibSpiAccess == null)
            {
                throw new ArgumentException("oibSpiAccess");
            }

            // A missing display service does not stop construction: every public method checks the
            // field for null and logs instead of sending.
            if (oibDisplayServiceAccess == null)
            {
                Log.Wrn(
                    "OIB Display Service is not initialized. No messages will be displayed. Please make sure, OIB 3.1 or higher is installed to have display service support.");
            }

            this._oibSpiAccess = oibSpiAccess;
            this._lineControlAccess = lineControlAccess;
            this._oibDisplayServiceAccess = oibDisplayServiceAccess;
            // Loads the line with machine data only; any result that is not a Line, including
            // null, counts as a failed load.
            var line = this._oibSpiAccess.Session.GetObject(oibClient.LineFullPath, ObjectServerType.OnlyMachineData) as Line;
            if (line == null)
            {
                throw new ApplicationException(string.Format(@"Line '{0}' can not be loaded from SIPLACE Pro SPI.", oibClient.LineFullPath));
            }

            // The first and last entries of StationInLines are taken as the line's first and last
            // stations; an empty list makes First/Last throw InvalidOperationException, so
            // construction fails.
            this._lastStationOid = line.StationInLines.Last().Station.OID;
            this._firstStationOid = line.StationInLines.First().Station.OID;
            this._lastStationFullPath = line.StationInLines.Last().Station.FullPath;
            this._firstStationFullPath = line.StationInLines.First().Station.FullPath;

            // AppSettingsReader.GetValue throws if a key is missing or its value cannot be
            // converted to bool, so all three settings must be present for construction to
            // succeed.
            var reader = new AppSettingsReader();
            // This single switch controls both the last-station stop and the message in
            // TraceDataRejected.
            this._isEnabledTraceDataRejected = (bool)reader.GetValue("Cyretix.As.Oib.Client.Extensions.StopLineOnTraceDataRejected", typeof(bool));
            this._isEnabledVihDataRejectedMessage = (bool)reader.GetValue("Cyretix.As.Oib.Client.Extensions.OnVIHDataRejected.ShowMessage", typeof(bool));
            this._isEnabledVihDataRejectedStationStop = (bool)reader.GetValue("Cyretix.As.Oib.Client.Extensions.OnVIHDataRejected.StationStop", typeof(bool));

            Log.Inf(
                "Operator Notification Service: Option Stopp line in case of rejected trace data is '{0}'.",
                this._isEnabledTraceDataRejected ? "Enabled" : "Disabled");
        }

        /// <summary>
        /// Calls method to display the error message.
        /// </summary>
        /// <param name="message">Error message defined in iTAC.</param>
        public void TraceDataRejected(string message)
        {
            // When the switch is off, neither the stop nor the message happens; the call only
            // logs.
            if (!this._isEnabledTraceDataRejected)
            {
                Log.Inf(
                    "Operator Notification Service: Traceability Data has been rejected. No hint and line stop as this is deactivated in the configuration.");
                return;
            }

            Log.Wrn("Operator Notification Service: Traceability Data has been rejected. Stopping station.");
            // The stop is requested before any message is sent, so the station is stopped even
            // when the display service is absent or delivery fails.
            this._lineControlAccess.LineControlSession.ExternalStopOperation_OID(
                this._lastStationOid,
                "Trace data rejected by iTac");
            if (this._oibDisplayServiceAccess != null)
            {
                // The message goes to the last station, the same one that was just stopped.
                var result = this._oibDisplayServiceAccess.DisplayServiceSession.SendMessageByStationPath(
                    this._lastStationFullPath,
                    message,
                    string.Empty,
                    AcknowledgementType.WindowOnly);
                // Each delivery detail is logged on its own; an empty DeliveryDetails list
                // produces neither a success nor a failure entry.
                foreach (var msg in result.DeliveryDetails)
                {
                    if (msg.DeliveredSuccessfully)
                    {
                        Log.Inf("Operator Notification Service: Display Service Message sent successfully.");
                    }
                    else
                    {
                        Log.Err("Operator Notification Service: Display Service Message failed.");
                    }
                }
            }
            else
            {
                Log.Wrn("Can not display error message as OIB Display Service is not initialized.");
            }
        }

        /// <summary>
        /// Calls method to display the error message.
        /// </summary>
        public void TraceDataRejected()
        {
            // Fixed operator text used when the caller supplies none; it still passes through the
            // switch check and the stop in the overload that takes a message.
            const string TextMessage = "Die letzte Station wurde gestoppt, da iTac die Tracedaten als fehlerhaft erkannt hat.";
            this.TraceDataRejected(TextMessage);
        }

        /// <summary>
        /// Displayes a message to operaor an gives some hints it the current changeover un not finished successfully.
        /// </summary>
        /// <param name="delayTime">Time since changeover is in abnormal processing state.</param>
        public void ChangeoverDetectionHangup(TimeSpan delayTime)
        {
            // Reuses the inkspot message switch instead of having its own; when that switch is
            // off, the delay is only logged, in seconds.
            if (!this._isEnabledVihDataRejectedMessage)
            {
                Log.Wrn(
                    "Operator Notification Service: The current changeover does not finish for {0} seconds.",
                    delayTime.TotalSeconds);
                return;
            }

            // Send message to the first station of the line.
            if (this._oibDisplayServiceAccess != null)
            {
                // Example: a delay of 150 seconds gives TotalMinutes 2.5, which the int cast
                // truncates to 2 in the text; delays under one minute show 0. No station is
                // stopped in this method.
                var result = this._oibDisplayServiceAccess.DisplayServiceSession.SendMessageByStationPath(
                    this._firstStationFullPath,
                    string.Format(
                        "Der Auftragswechsel wurde vor {0} Minuten gestartet aber es haben noch nicht alle Stationen die Umstellung auf die neue Rüstung gemeldet. Überprüfen Sie bitte die Stationen. Sollten alle Stationen tatsächlich auf die neue Rüstung gewechselt haben, können Sie den Auftrag noch einmal vorgehen.",
                        (int)delayTime.TotalMinutes),
                    string.Empty,
                    AcknowledgementType.WindowOnly);
                foreach (var msg in result.DeliveryDetails)
                {
                    if (msg.DeliveredSuccessfully)
                    {
                        Log.Inf("Operator Notification Service: Display Service Message sent successfully.");
                    }
                    else
                    {
                        Log.Err("Operator Notification Service: Display Service Message failed.");
                    }
                }
            }
            else
            {
                Log.Wrn("Can not display error message as OIB Display Service is not initialized.");
            }
        }

        /// <summary>
        /// Stops the first station and displays an error message if VIH data has been rejected.
        /// </summary>
        /// <param name="errorText">Error text from VIH core.</param>
        public void VihDataRejected(string errorText)
        {
            // The stop and the message are switched independently, giving four combinations; when
            // enabled, the stop is issued first, so the early return on the message switch below
            // never skips it.
            if (!this._isEnabledVihDataRejectedStationStop)
            {
                Log.Inf(
                    "Operator Notification Service: VIH Data has been rejected. No station stop as this is deactivated in the configuration.");
            }
            else
            {
                Log.Wrn(
                    "Operator Notification Service: Virtual Inkspot Data generation failed. Stopping station.");
                // Inkspot failures stop the first station of the line, whereas trace data failures
                // stop the last.
                this._lineControlAccess.LineControlSession.ExternalStopOperation_OID(
                    this._firstStationOid,
                    "Fehler beim Ermitteln der Auslassinformationen fuer den Nutzen.");
            }

            if (!this._isEnabledVihDataRejectedMessage)
            {
                Log.Inf(
                    "Operator Notification Service: VIH Data has been rejected. No hint as this is deactivated in the configuration.");
                return;
            }

            // Send message to first station; it tells of the stop only when one was issued.
            if (this._oibDisplayServiceAccess != null)
            {
                // The prefix mentions the stop only if one was configured, and a carriage return
                // separates it from errorText; a null errorText leaves just the prefix.
                var result = this._oibDisplayServiceAccess.DisplayServiceSession.SendMessageByStationPath(
                    this._firstStationFullPath,
                    (this._isEnabledVihDataRejectedStationStop ? "Die erste Station wurde gestoppt, da beim Ermittlen der Auslassinformationen ein Fehler aufgetreten ist:\r" : "Beim Ermitteln der Auslassinformationen ist ein Fehler aufgetreten:\r") + errorText,
                    string.Empty,
                    AcknowledgementType.WindowOnly);
                foreach (var msg in result.DeliveryDetails)
                {
                    if (msg.DeliveredSuccessfully)
                    {
                        Log.Inf("Operator Notification Service: Display Service Message sent successfully.");
                    }
                    else
                    {
                        Log.Err("Operator Notification Service: Display Service Message failed.");
                    }
                }
            }
            else
            {
                Log.Wrn("Can not display error message as OIB Display Service is not initialized.");
            }
        }

        #endregion
    }
}
