// Stand-in for DG.Tweening: nothing in the game calls it; this only answers its `using`.
namespace DG.Tweening
{
    internal static class Unused { }
}
