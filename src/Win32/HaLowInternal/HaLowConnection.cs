/*
 * Defines the command contract for a HaLow radio module, in which each command returns a
 * HaLowResponse. An abstract base adds a shared helper that resends a command for as long as the
 * module answers Busy.
 */
namespace Brimeto.Zenlelix.IO.Win32.HaLowInternal
{
    public interface IHaLowConnection
    {
        HaLowResponse Connect(string ssid, Brimeto.HaLowSupport.Types.SecurityLevel security, string password);
        HaLowResponse Disconnect(string ssid);
        HaLowResponse SetTxPower(uint power);
        HaLowResponse SetCountry(Brimeto.HaLowSupport.Types.Country country);
        HaLowResponse ClearChannelAssessment();
        HaLowResponse Reset();
        string SerialNumber { get; }
        string Region { get; }
        System.Collections.Generic.List<ChannelAssessment> ClearChannelAssessmentResult { get; }
    }

    /// <summary>
    /// Busy is the only value the code here acts on: RetryWhileBusy resends on it and stops on any
    /// other value.
    /// </summary>
    public enum HaLowResponse
    {
        Started,
        Busy,
        Completed,
    }

    public abstract class HaLowConnection : IHaLowConnection
    {
        public abstract HaLowResponse Connect(string ssid, Brimeto.HaLowSupport.Types.SecurityLevel security, string password);
        public abstract HaLowResponse Disconnect(string ssid);
        public abstract HaLowResponse Reset();
        public abstract HaLowResponse SetTxPower(uint power);
        public abstract HaLowResponse SetCountry(Brimeto.HaLowSupport.Types.Country country);
        public abstract HaLowResponse ClearChannelAssessment();
        public abstract string SerialNumber { get; }
        public abstract string Region { get; }
        public abstract System.Collections.Generic.List<ChannelAssessment> ClearChannelAssessmentResult { get; }

        /// <summary>
        /// Sends a command again while the module answers Busy.
        /// </summary>
        internal static void RetryWhileBusy(System.Func<HaLowResponse?> command)
        {
            // The command runs once per pass. A null result, as from a null-conditional call on a
            // missing connection, ends the loop just as Started or Completed would. Example: Busy,
            // Busy, Completed gives three calls and two 100 ms sleeps, with the calling thread
            // blocked throughout.
            while (command() == HaLowResponse.Busy)
            {
                System.Threading.Thread.Sleep(100);
            }
        }
    }
}
