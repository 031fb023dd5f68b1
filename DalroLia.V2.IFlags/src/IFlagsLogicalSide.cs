/*
 * Names the matrix half, left or right, that an effect pattern targets.
 */
namespace DalroLia.V2.IFlags {
    public enum IFlagsLogicalSide {
        Left = 0,
        Right = 1
    }
}
