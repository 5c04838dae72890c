// Stand-in for DG.Tweening: nothing in the game calls it; this only answers its `using`. A namespace
// with no type is not seen from another assembly, so it holds one unused internal type.
namespace DG.Tweening
{
    internal static class Unused { }
}
