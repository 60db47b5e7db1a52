/*
 * Converts payloads to strings and builds payloads from strings.
 */
namespace Daybreak.IPC
{
	public interface IConnectionPayload
	{
        string PayloadToString();
        IConnectionPayload StringToPayload(string s);
	}
}
