/*
 * Selectable interface languages; AppSettings defaults to Spanish, not System.
 */
namespace DesktopStream.Models;

public enum AppLanguage
{
    Spanish,
    English,
    French,
    German,
    Italian,
    Portuguese,
    System
}
