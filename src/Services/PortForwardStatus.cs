/*
 * Declares whether a port forward is running or has failed.
 */
namespace Obbenex.Services;

public enum PortForwardStatus { Running, Failed }
