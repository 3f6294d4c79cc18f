/*
 * Creates an IS19Parser for the named file, passing the filler byte through to it.
 */
namespace MultiSportFirmwareReprogrammer.Interfaces
{
	public interface IS19ParserService
	{
		IS19Parser GetParserForFile(string filename, byte fillerByte);
	}
}
