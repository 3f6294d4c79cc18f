/*
 * Wraps the WPF MessageBox so callers can show a plain message or a Yes/No question and read back
 * the pressed button.
 */
using MultiSportFirmwareReprogrammer.Interfaces;
using System.Windows;

namespace MultiSportFirmwareReprogrammer.Services
{
	public class MessageService : IMessageService
	{
		public MessageBoxResult ShowMessageBox(string message)
		{
			return MessageBox.Show(message);
		}

		public MessageBoxResult ShowYesNoMessageBox(string message)
		{
			return MessageBox.Show(message, string.Empty, MessageBoxButton.YesNo);
		}
	}
}
