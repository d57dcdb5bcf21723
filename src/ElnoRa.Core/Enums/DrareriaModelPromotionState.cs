/*
 * Two promotion states with explicit values; Pending is zero, the default.
 */
namespace ElnoRa.Core;

public enum DrareriaModelPromotionState
{
    Pending = 0,
    Approved = 1
}
