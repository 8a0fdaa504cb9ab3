/*
 * Uniform reply shape: Success carries a payload and null error fields, while Failure carries an
 * error code and message with a null payload.
 */
namespace ZalvaRel.IosDeviceService.Contracts;

public sealed record DeviceServiceResponse(bool Ok, string? ErrorCode, string? ErrorMessage, object? Payload)
{
    public static DeviceServiceResponse Success(object? payload)
        => new(true, null, null, payload);

    public static DeviceServiceResponse Failure(string code, string message)
        => new(false, code, message, null);
}
