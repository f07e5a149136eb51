/*
 * Rebuilds the Windows taskbar Jump List for the running WPF application: a fixed set of tasks
 * that relaunch the executable with command-line switches, grouped under localized categories,
 * then up to six enabled favorite sources launched by id. Task titles and category names are
 * translated for the configured language. The method returns silently when the process path is
 * unknown, and any exception is logged as a warning instead of propagating.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Shell;
using DesktopStream.Models;

namespace DesktopStream.Services;

public static class JumpListService
{
    public static void Apply(AppSettings settings)
    {
        try
        {
            string? executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return;
            }

            AppLanguage language = settings.Language;
            // Frequent and recent categories are hidden so only the custom tasks appear.
            JumpList list = new()
            {
                ShowFrequentCategory = false,
                ShowRecentCategory = false
            };

            // Tasks group under one heading only when their category strings are identical, so the
            // untranslated source text must match exactly across calls.
            AddTask(list, executablePath, L(language, "Mostrar Desktop Stream"), "--show", L(language, "Uso diario"));
            AddTask(list, executablePath, L(language, "Abrir fuentes"), "--sources", L(language, "Uso diario"));
            AddTask(list, executablePath, L(language, "Atmósfera local"), "--ambient", L(language, "Experiencias"));
            AddTask(list, executablePath, L(language, "Protocolo Palencia"), "--palencia", L(language, "Experiencias"));
            AddTask(list, executablePath, L(language, "Espacio local"), "--space", L(language, "Experiencias"));
            AddTask(list, executablePath, L(language, "Añadir URL"), "--add-url", L(language, "Atajos rápidos"));
            AddTask(list, executablePath, L(language, "Abrir vídeo local"), "--open-local", L(language, "Atajos rápidos"));
            AddTask(list, executablePath, L(language, "Monitores activos"), "--monitors", L(language, "Atajos rápidos"));
            AddTask(list, executablePath, L(language, "Pausar / reanudar"), "--toggle-pause", L(language, "Atajos rápidos"));
            AddTask(list, executablePath, L(language, "Siguiente fuente"), "--next", L(language, "Atajos rápidos"));
            AddTask(list, executablePath, L(language, "Detener mosaico"), "--stop", L(language, "Atajos rápidos"));
            // Both switches travel in one argument string and reach the relaunched process as two
            // arguments.
            AddTask(list, executablePath, L(language, "Modo seguro"), "--safe-mode --show", L(language, "Recuperación"));

            // Favorites keep the order of settings.Streams, and the filter runs before Take, so
            // disabled favorites do not use up the six slots.
            IEnumerable<StreamSource> favorites = settings.Streams.Where(s => s.Enabled && s.Favorite).Take(6);
            foreach (StreamSource stream in favorites)
            {
                // Stream names are used as titles untranslated.
                AddTask(list, executablePath, stream.Name, "--play-id=" + stream.Id, L(language, "Favoritas"));
            }

            // SetJumpList attaches the list to the application and Apply commits it to the shell;
            // a missing Application.Current ends up in the catch below.
            JumpList.SetJumpList(System.Windows.Application.Current, list);
            list.Apply();
        }
        catch (Exception ex)
        {
            LoggingService.Warn("No se pudo actualizar la Jump List de Windows: " + ex.Message);
        }
    }

    private static string L(AppLanguage language, string source)
    {
        return LocalizationService.T(language, source);
    }

    /// <summary>
    /// The title doubles as the tooltip, the icon is the executable's first icon resource, and the
    /// working directory is the application base directory.
    /// </summary>
    private static void AddTask(JumpList list, string appPath, string title, string arguments, string category)
    {
        list.JumpItems.Add(new JumpTask
        {
            Title = title,
            Description = title,
            ApplicationPath = appPath,
            Arguments = arguments,
            WorkingDirectory = AppContext.BaseDirectory,
            IconResourcePath = appPath,
            IconResourceIndex = 0,
            CustomCategory = category
        });
    }
}
