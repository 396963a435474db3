/*
 * One saved version of a style profile file's content, numbered by VersionNumber, with an optional
 * reason and its author, "User" unless set.
 */
namespace SmartMail.Domain.Entities;

public class StyleProfileVersion
{
    public int Id { get; set; }
    public int StyleProfileFileId { get; set; }
    public int VersionNumber { get; set; }
    public string Content { get; set; } = string.Empty;
    public string? ChangeReason { get; set; }
    public string CreatedBy { get; set; } = "User";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public StyleProfileFile? StyleProfileFile { get; set; }
}
