/*
 * Key property ids stored as ushort; numbering starts at 1, not zero.
 */
namespace ValdeRo.Config.Utils;

public enum KeyProperty : ushort {
    Licensee = 1,
    IsTrial = 2,
    IsExtension = 3,
}
