/*
 * The reasons a block can be put down to; AdultList is the default.
 */
namespace CalneTo.Core.Rules;

public enum BlockReason
{
    AdultList,
    FamilyResolver,
    Tor,
    AdultKeyword,
    YourSite,
    EncryptedDns,
    ShortVideo,
    SiteSchedule,
}
