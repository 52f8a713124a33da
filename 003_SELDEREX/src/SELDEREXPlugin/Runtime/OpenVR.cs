// The SELDEREX.OpenVR namespace holds no type here; scripts only import it.
namespace SELDEREX.OpenVR
{
}
