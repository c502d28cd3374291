/*
 * Guardant decode errors: demo-mode data, key-mode data or an unknown method code.
 */
namespace TelreRex.Enterprise.Domain.Reporters;

public interface IGuardantDecodeErrorReporter : IGuardantErrorReporter
{
    void DemoModeDataDetected();

    void KeyModeDataDetected();

    void UnknownEncodeMethod(int methodCode);
}
