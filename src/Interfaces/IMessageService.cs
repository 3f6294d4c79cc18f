/*
 * Abstracts a plain message box and a yes/no one, both returning MessageBoxResult.
 */
namespace MultiSportFirmwareReprogrammer.Interfaces
{
	using System.Windows;

	public interface IMessageService
	{
		MessageBoxResult ShowMessageBox(string message);

		MessageBoxResult ShowYesNoMessageBox(string message);
	}
}
