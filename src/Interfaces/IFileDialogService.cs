/*
 * Abstracts the open and save file dialogs. Each takes an owner, the offered file types, a default
 * type and a default file name, and returns a FileDialogResult.
 */
namespace MultiSportFirmwareReprogrammer.Interfaces
{
	using MultiSportFirmwareReprogrammer.Models;

	using System.Collections.Generic;

	public interface IFileDialogService
	{
		FileDialogResult ShowOpenFileDialog(object owner, IEnumerable<FileType> fileTypes, FileType defaultFileType, string defaultFileName);

		FileDialogResult ShowSaveFileDialog(object owner, IEnumerable<FileType> fileTypes, FileType defaultFileType, string defaultFileName);
	}
}
