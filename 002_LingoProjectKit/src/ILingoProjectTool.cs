/*
 * Contract for a tool that works on the LingoProject passed to Open.
 */
namespace TELTATRO.LingoProjectKit
{
	public interface ILingoProjectTool
	{
		void Open(LingoProject proj);
	}
}
