namespace MultiSportFirmwareReprogrammer.Models
{
  /// <summary>
  /// Stores the result of the File Dialog.
  /// </summary>
  public class FileDialogResult
  {
    /// <summary>
    /// Gets the name of the file.
    /// </summary>
    /// <value>The name of the file.</value>
    public string FileName { get; private set; }

    /// <summary>
    /// Gets the type of the selected file.
    /// </summary>
    /// <value>The type of the selected file.</value>
    public FileType SelectedFileType { get; private set; }

    /// <summary>
    /// Gets a value indicating whether this instance is valid.
    /// </summary>
    /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
    public bool IsValid
    {
      get
      {
        // Both values must be set. The parameterless constructor gives an invalid result, which
        // can stand for a cancelled dialog.
        return FileName != null && SelectedFileType != null;
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileDialogResult"/> class.
    /// </summary>
    public FileDialogResult()
      : this(null, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileDialogResult"/> class.
    /// </summary>
    /// <param name="fileName">Name of the file.</param>
    /// <param name="selectedFileType">Type of the selected file.</param>
    public FileDialogResult(string fileName, FileType selectedFileType)
    {
      // Both values are fixed here. The private setters keep the result unchanged after
      // construction.
      FileName = fileName;
      SelectedFileType = selectedFileType;
    }
  }
}
