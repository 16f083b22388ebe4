/*
 * Declares a firmware upgrade command that can be cancelled and is set up from an upgrade message.
 */
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.FirmwareUpgrade
{
    public interface IFirmwareUpgradeCommand : IPathCommandWithCancel
    {
        void SetParameter(FirmwareUpgardeMsg msg);
    }
}
