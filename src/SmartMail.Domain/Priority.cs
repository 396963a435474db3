/*
 * Priority levels; High comes first, so it is the default zero value.
 */
namespace SmartMail.Domain;

public enum Priority
{
    High,
    Normal,
    Low
}
