/*
 * Gives callers an IS19Parser by parsing the named S-record file with the given filler byte.
 */
using MultiSportFirmwareReprogrammer.Interfaces;

namespace MultiSportFirmwareReprogrammer.Services
{
	public class S19ParserService : IS19ParserService
	{
		public IS19Parser GetParserForFile(string filename, byte fillerByte)
		{
			return S19Parser.ParseFile(filename, fillerByte);
		}
	}
}
