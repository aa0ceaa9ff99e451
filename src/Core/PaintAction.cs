/*
 * What PaintDecision.Reconcile asks the caller to do with a cell: leave it, or write the red value
 * that comes with the result.
 */
namespace Footpath.Core
{
    public enum PaintAction
    {
        None,
        Paint
    }
}
