/*
 * Outcome of a login attempt: it either succeeds or fails.
 */
namespace Zalvetor.UFEDPermissionManager.Enums
{
    public enum LoginResult
    {
        Success,
        Failure
    }
}
