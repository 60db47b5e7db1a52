/*
 * Exposes a single read-only current tick count as a long.
 */
namespace Daybreak.Util
{
    public interface ITimekeeper
	{
		long CurrentTick { get; }
	}
}
