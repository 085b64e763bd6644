/*
 * The host object that owns a device's button lists; the host hands it in.
 */
namespace SOLNOTEC.SDK
{
    public interface ICPLLCOwner
    {
    }
}
