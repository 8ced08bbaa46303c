using System.IO;

namespace ProjectDatabase
{
    /// <summary>
    /// Updates the program from a folder (e.g. a network share) whose path is the one line of
    /// update.config in the app folder. The folder holds version.txt and the files of that
    /// version, subfolders kept.
    /// </summary>
    public class UpdateManager
    {
        private readonly string _appDir;

        public UpdateManager(string appDir)
        {
            _appDir = appDir;
        }

        /// <summary>
        /// Without update.config the window just closes. Errors are shown in the window, which
        /// stays open; nothing is thrown.
        /// </summary>
        public async Task RunUpdateInForeground(UpdateWindow window)
        {
            string configFile = Path.Combine(_appDir, "update.config");
            if (!File.Exists(configFile))
            {
                window.Close();
                return;
            }

            try
            {
                window.SetStatus("Проверка обновлений...");
                window.SetProgress(0);

                string sourceDir = File.ReadAllText(configFile).Trim();
                var newVersion = Version.Parse(File.ReadAllText(Path.Combine(sourceDir, "version.txt")).Trim());
                if (newVersion <= Version.Parse(ProjectInfo.Version))
                {
                    window.SetStatus("Установлена последняя версия " + ProjectInfo.Version);
                    window.Close();
                    return;
                }

                window.SetStatus($"Загрузка версии {newVersion}...");
                var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    string source = files[i];
                    string target = Path.Combine(_appDir, Path.GetRelativePath(sourceDir, source));
                    await Task.Run(() => ReplaceFile(source, target));
                    window.SetProgress((i + 1) * 100.0 / files.Length);
                }

                window.SetStatus($"Обновлено до версии {newVersion}. Перезапустите программу.");
            }
            catch (Exception ex)
            {
                window.SetStatus("Ошибка обновления: " + ex.Message);
            }
        }

        // Windows позволяет переименовать запущенный exe или dll, но не перезаписать его
        private static void ReplaceFile(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (File.Exists(target))
                File.Move(target, target + ".old", overwrite: true);
            File.Copy(source, target);
        }
    }
}
