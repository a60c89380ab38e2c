/*
 * Defines the error codes a cloud client can report, each tagged with a localization key that
 * supplies its display text.
 */
using Localization.Attributes;
namespace BaseAdapterTransport.Core.Transport.Impl
{
    /// <summary>
    /// Every member has an explicit value, 0 through 11 with no gaps, so the numbers stay fixed if
    /// members are reordered.
    /// </summary>
    public enum CloudClientErrors
    {
        /// <summary>
        /// Ok is zero, the enum's default value, so an unassigned field reads as Ok.
        /// </summary>
        [DescriptionLoc("@+TR.CloudErr.Ok")]
        Ok = 0,
        [DescriptionLoc("@+TR.CloudErr.ConnectBefore")]
        ConnectBefore = 1,
        [DescriptionLoc("@+TR.CloudErr.CloseProxyBefore")]
        CloseProxyBefore = 2,
        [DescriptionLoc("@+TR.CloudErr.CreateProxyBefore")]
        CreateProxyBefore = 3,
        [DescriptionLoc("@+TR.CloudErr.ClientOffline")]
        ClientOffline = 4,
        [DescriptionLoc("@+TR.CloudErr.Timeout")]
        Timeout = 5,
        [DescriptionLoc("@+TR.CloudErr.Busy")]
        Busy = 6,
        [DescriptionLoc("@+TR.CloudErr.SendProxyDataError")]
        SendProxyDataError = 7,
        [DescriptionLoc("@+TR.CloudErr.HandlerError")]
        HandlerError = 8,
        [DescriptionLoc("@+TR.CloudErr.InternalError")]
        InternalError = 9,
        [DescriptionLoc("@+TR.CloudErr.Closed")]
        Closed = 10,
        [DescriptionLoc("@+TR.CloudErr.UnknownError")]
        UnknownError = 11
    }
}
