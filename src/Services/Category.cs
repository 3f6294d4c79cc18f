/*
 * Defines seven categories, with Plain as zero, followed by Debug, Warning, Error, Exception,
 * Input and Output.
 */
using System;


namespace MultiSportFirmwareReprogrammer.Services
{
	public enum Category
	{
		Plain = 0,
		Debug,
		Warning,
		Error,
		Exception,
		Input,
		Output,
	}
}
