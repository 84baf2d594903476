/*
 * Message type codes stored in one byte; None is zero, the enum's default.
 */
namespace Assets.Scripts.Network
{
    public enum NetworkMatchMessageTypeEnum : byte
    {
        None = 0,
        GetUserId = 1,
    }
}
