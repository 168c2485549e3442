/*
 * Checks OperatorNotificationManager on a fresh LineWorld: which station each notice stops through
 * line control, where its display message goes, and how appSettings switch stopping and messages
 * off. Stops and messages are read back from the line control and display sessions, so counts
 * accumulate within a test. WithSetting changes a key around one call only and then sets it back
 * to true.
 */
using System;
using System.Linq;
using Cyretix.As.Oib.Client.CustomExtensions;
using Xunit;

namespace Tests
{
    public class OperatorNotificationManagerTests
    {
        [Fact]
        public void TraceDataRejectedStopsLastStationAndShowsMessageThereOnlyWhenEnabled()
        {
            var world = new LineWorld();
            var notifications = world.CreateNotifications();
            // One call with a text and one without; both stop S2 (OID 12), the last station.
            notifications.TraceDataRejected("Bad trace data");
            notifications.TraceDataRejected();

            Assert.Equal(new[] { 12, 12 }, world.LineControl.LineControlSession.Stops.Select(stop => stop.StationOID));
            var messages = world.Display.DisplayServiceSession.Messages.ToArray();
            Assert.All(messages, message => Assert.Equal(LineWorld.LastPath, message.StationPath));
            // A given text is shown as is; without one, a default text is shown.
            Assert.Equal("Bad trace data", messages[0].Text);
            Assert.Contains("letzte Station", messages[1].Text);

            // With the setting false, neither a stop nor a message is added, so both counts stay
            // at 2.
            WithSetting("StopLineOnTraceDataRejected", "false", () => world.CreateNotifications().TraceDataRejected("Ignored"));
            Assert.Equal(2, world.LineControl.LineControlSession.Stops.Count);
            Assert.Equal(2, world.Display.DisplayServiceSession.Messages.Count);
        }

        [Fact]
        public void VihDataRejectedStopsAndShowsAtFirstStationEachByItsOwnSetting()
        {
            var world = new LineWorld();
            // VIH rejections go to the first station, S1 (OID 11), with the error text at the end
            // of the message.
            world.CreateNotifications().VihDataRejected("Error 1");
            Assert.Equal(11, world.LineControl.LineControlSession.Stops.Single().StationOID);
            var message = world.Display.DisplayServiceSession.Messages.Single();
            Assert.Equal(LineWorld.FirstPath, message.StationPath);
            Assert.EndsWith("Error 1", message.Text);

            // With stopping off, the message is still shown, and its text no longer carries the
            // stop wording.
            WithSetting("OnVIHDataRejected.StationStop", "false", () => world.CreateNotifications().VihDataRejected("Error 2"));
            Assert.Single(world.LineControl.LineControlSession.Stops);
            Assert.EndsWith("Error 2", world.Display.DisplayServiceSession.Messages.Last().Text);
            Assert.DoesNotContain("gestoppt", world.Display.DisplayServiceSession.Messages.Last().Text);

            // With the message off, the stop still happens, so stops reach 2 while messages stay
            // at 2.
            WithSetting("OnVIHDataRejected.ShowMessage", "false", () => world.CreateNotifications().VihDataRejected("Error 3"));
            Assert.Equal(2, world.LineControl.LineControlSession.Stops.Count);
            Assert.Equal(2, world.Display.DisplayServiceSession.Messages.Count);

            // Without a display service the station is still stopped.
            new OperatorNotificationManager(world.Client, world.Spi, world.LineControl, null).VihDataRejected("Error 4");
            Assert.Equal(3, world.LineControl.LineControlSession.Stops.Count);
        }

        [Fact]
        public void ChangeoverHangupShowsWholeMinutesAtFirstStation()
        {
            var world = new LineWorld();
            // 179 seconds is 2.98 minutes and is shown as 2, so minutes are cut, not rounded.
            world.CreateNotifications().ChangeoverDetectionHangup(TimeSpan.FromSeconds(179));
            var message = world.Display.DisplayServiceSession.Messages.Single();
            Assert.Equal(LineWorld.FirstPath, message.StationPath);
            Assert.Contains("vor 2 Minuten", message.Text);

            // The hangup message follows the VIH ShowMessage setting too; with it false, nothing
            // is added.
            WithSetting("OnVIHDataRejected.ShowMessage", "false", () => world.CreateNotifications().ChangeoverDetectionHangup(TimeSpan.FromMinutes(5)));
            Assert.Single(world.Display.DisplayServiceSession.Messages);
        }

        private static void WithSetting(string key, string value, Action action)
        {
            LineWorld.SetSetting(key, value);
            try
            {
                action();
            }
            finally
            {
                // Sets the key to true rather than removing it, so later tests run with it
                // explicitly true.
                LineWorld.SetSetting(key, "true");
            }
        }
    }
}
