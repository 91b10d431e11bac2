namespace Modbus_API;

/// <summary>
/// State shared by every request: the logger the controller hands on, and the activation state
/// with the count of requests served while it is false.
/// </summary>
public static class GlobalVariables
{
    public static ILogger _logger;
    public static bool Activation_Status;
    public static int unlicensedRequetCount;
}
