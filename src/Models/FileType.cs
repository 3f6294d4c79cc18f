namespace MultiSportFirmwareReprogrammer.Models
{
  /// <summary>
  /// A kind of file that a file dialog offers, such as "Firmware" with ".fwp".
  /// </summary>
  public class FileType
  {
    /// <summary>
    /// Gets the description that the dialog shows.
    /// </summary>
    /// <value>The description.</value>
    public string Description { get; private set; }

    /// <summary>
    /// Gets the file extension, with its leading dot.
    /// </summary>
    /// <value>The file extension.</value>
    public string FileExtension { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="FileType"/> class.
    /// </summary>
    /// <param name="description">The description.</param>
    /// <param name="fileExtension">The file extension.</param>
    public FileType(string description, string fileExtension)
    {
      Description = description;
      FileExtension = fileExtension;
    }
  }
}
