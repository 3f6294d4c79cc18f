/*
 * Shows WPF open and save file dialogs built from a list of FileType entries, and returns the
 * chosen path and type as a FileDialogResult. Both public methods reject a null or empty list,
 * then pass a new dialog to a shared helper. The helper sets the filter, the preselected type and
 * the starting file name and folder, then shows the dialog. A cancelled dialog yields an empty
 * FileDialogResult.
 */
using Microsoft.Win32;
using MultiSportFirmwareReprogrammer.Interfaces;
using MultiSportFirmwareReprogrammer.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MultiSportFirmwareReprogrammer.Services
{
	public class FileDialogService : IFileDialogService
	{
		public FileDialogResult ShowOpenFileDialog(object owner, IEnumerable<FileType> fileTypes, FileType defaultFileType, string defaultFileName)
		{
			if (fileTypes == null)
			{
				throw new ArgumentNullException("fileTypes");
			}

			if (!fileTypes.Any())
			{
				throw new ArgumentException("There must be at least one FileType in the collection.", "fileTypes");
			}

			var dialog = new OpenFileDialog();
			return ShowFileDialog(owner, dialog, fileTypes, defaultFileType, defaultFileName);
		}

		private FileDialogResult ShowFileDialog(object owner, FileDialog dialog, IEnumerable<FileType> fileTypes, FileType defaultFileType, string defaultFileName)
		{
			// The dialog's FilterIndex counts from one, so list position 0 becomes 1. A default
			// type not found in the list leaves the dialog's own filter index.
			var defaultFileIndex = fileTypes.ToList().IndexOf(defaultFileType);
			if (defaultFileIndex >= 0)
			{
				dialog.FilterIndex = defaultFileIndex + 1;
			}

			if (!string.IsNullOrEmpty(defaultFileName))
			{
				// A full default path such as C:\fw\a.fwp gives the file name a.fwp and the
				// starting folder C:\fw.
				dialog.FileName = Path.GetFileName(defaultFileName);
				var directory = Path.GetDirectoryName(defaultFileName);
				if (!string.IsNullOrEmpty(directory))
				{
					dialog.InitialDirectory = directory;
				}
			}

			dialog.Filter = CreateFilterString(fileTypes);
			var result = dialog.ShowDialog();
			// ShowDialog returns a nullable bool, so comparing with true treats both false and
			// null as cancel.
			if (result == true)
			{
				// Converts the one-based index back to a list position; ElementAtOrDefault yields
				// the default value instead of throwing if it is out of range.
				defaultFileIndex = dialog.FilterIndex - 1;
				var selectedFileType = fileTypes.ElementAtOrDefault(defaultFileIndex);
				return new FileDialogResult(dialog.FileName, selectedFileType);
			}

			return new FileDialogResult();
		}

		public FileDialogResult ShowSaveFileDialog(object owner, IEnumerable<FileType> fileTypes, FileType defaultFileType, string defaultFileName)
		{
			if (fileTypes == null)
			{
				throw new ArgumentNullException("fileTypes");
			}

			if (!fileTypes.Any())
			{
				throw new ArgumentException("There must be at least one FileType in the collection.", "fileTypes");
			}

			var dialog = new SaveFileDialog();
			return ShowFileDialog(owner, dialog, fileTypes, defaultFileType, defaultFileName);
		}

		private static string CreateFilterString(IEnumerable<FileType> fileTypes)
		{
			var filterStringBuilder = new StringBuilder();
			foreach (var fileType in fileTypes)
			{
				if (filterStringBuilder.Length > 0)
				{
					filterStringBuilder.Append("|");
				}

				// Description "Firmware" with extension ".fwp" gives "Firmware|*.fwp", and pairs
				// are joined by "|", matching the Filter format of alternating labels and
				// patterns.
				filterStringBuilder.Append(fileType.Description + "|*" + fileType.FileExtension);
			}
			return filterStringBuilder.ToString();
		}
	}
}
