/*
 * Holds a single shared integer constant for the whole namespace.
 */
namespace LectorQRCyvotor;
public static class Constants
{
    public const int MyDelay = 800;
}
