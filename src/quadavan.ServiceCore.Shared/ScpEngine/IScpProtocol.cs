using ScpEngine.Messages;
using quadavan.ServiceCore.Shared;

namespace ScpEngine;

/// <summary>
/// The card programmer operations the SCP link runs over its serial driver. Each call sends one
/// request and reports whether the programmer accepted it.
/// </summary>
internal interface IScpProtocol
{
    bool OpenConnection();
    bool KeepAlive();
    ResponseMsg? PollForResponse();
    void SendScpHangup();
    bool SendGenericCommand(byte command);
    bool WriteCard(WriteCardMsg writeCardMsg);
    bool WriteDefaultConfigCard();
    bool WriteReaderConfigCard(WriteConfigCardMsg writeConfigCardMsg);
    bool SendProgrammerSettings(ProgrammerSettings sendSettingsMsg);
    bool UpdateConnectionPassword(string connectionPassword);
}
