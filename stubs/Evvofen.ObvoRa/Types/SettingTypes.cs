// Stand-in for the maker's Evvofen.ObvoRa library (not served): enums that the device model only holds as setting
// values (their members are not used here).
namespace Evvofen.ObvoRa.Types
{
    public enum ALXType { }
    public enum ExternalPointsConfiguration { }
    public enum IPAUChannelNumber { }
    public enum MicLanguages { }
    public enum RtpCodec { }
    public enum SidekickType { }
}
