using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Launcher
{
    /// <summary>
    /// Класс, описывающий все данные по запущеному приложению
    /// </summary>
    public sealed class ProductData
    {
        /// <summary>
        /// ID приложения
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Версия приложения
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Путь установки приложения
        /// </summary>
        public string InstallFolder { get; set; }

        /// <summary>
        /// Включены ли автоматические обновления приложения
        /// </summary>
        public bool AutomaticUpdates { get; set; }

        /// <summary>
        /// Дата последнего запуска приложения
        /// </summary>
        public DateTime LastTimePlayed { get; set; }

        /// <summary>
        /// Время в игре (в секундах)
        /// </summary>
        public long TimePlayed { get; set; }

        /// <summary>
        /// This private field is what gets serialized, under the name "CommandLineArgs". Both
        /// public accessors are JsonIgnore, so the value persists only through this field.
        /// </summary>
        [JsonProperty("CommandLineArgs")]
        private string _commandLineArgs;

        /// <summary>
        /// Сохраняет параметры для запуска продукта. Вручную СОХРАНИТЬ нужно только командой Save() после установки значения.
        /// </summary>
        [JsonIgnore]
        public string CommandLineArgs
        {
            // Changes the arguments without touching CommandLineArgsHistory. Nothing is written to
            // disk until Save() is called.
            get => _commandLineArgs; set
            {
                if (_commandLineArgs == value)
                    return;
                _commandLineArgs = value;
            }
        }

        /// <summary>
        /// Выдает _commandLineArgs и пишет уникальные значения в _commandlineargshistory
        /// </summary>
        [JsonIgnore]
        public string NewCommandLineArgs
        {
            // Same backing field as CommandLineArgs, but a real change is also recorded in
            // CommandLineArgsHistory, newest first.
            get => _commandLineArgs; set
            {
                if (_commandLineArgs == value)
                    return;
                _commandLineArgs = value;
                if (CommandLineArgsHistory == null)
                    CommandLineArgsHistory = new List<string>();

                // A value already in the history keeps its old position; it is not moved to the
                // front.
                if (!CommandLineArgsHistory.Contains(_commandLineArgs))
                    CommandLineArgsHistory.Insert(0, _commandLineArgs);

                //Ограничиваем количество истории 10-тью последними
                if (CommandLineArgsHistory.Count > 10)
                    CommandLineArgsHistory.RemoveRange(10, CommandLineArgsHistory.Count - 10);
            }
        }

        /// <summary>
        /// Хранит в себе историю последних 10 уникальных значений CommandLineArgs
        /// </summary>
        public List<string> CommandLineArgsHistory { get; set; }

        /// <summary>
        /// После перемещения файлика саздаёт ярлычок на рабочем столе до исполняемого файла программы (.exe)
        /// </summary>
        public bool CreateShortcutAfterInstall { get; set; }

        /// <summary>
        /// Путь, где создаеться ярлычок (.lnk)
        /// </summary>
        public string ShortcutPath { get; set; }
        public DateTime? FirstLaunch { get; set; }

        /// <summary>
        /// Example: TimePlayed 5400 gives "1.5h", and 3600 gives "1h". The 'h' is a literal suffix.
        /// </summary>
        [JsonIgnore]
        public string TimePlayedHours => TimeSpan.FromSeconds(TimePlayed).TotalHours.ToString("0.#h");

        /// <summary>
        /// Build номер приложения
        /// </summary>
        public int Build { get; set; }

        /// <summary>
        /// Контрольная сумма: SHA1 от JSON данных приложения
        /// </summary>
        public string CRC { get; set; }

        /// <summary>
        /// Текущее состояние установки приложения
        /// </summary>
        public ProductState State { get; set; }
        public ProductData()
        {
            Build = 0;
            Version = "0.0.0.0";
            State = ProductState.None;
        }

        /// <summary>
        /// Метод для вычисления CRC, без записи в приложение
        /// </summary>
        /// <returns></returns>
        public string CalcCRC()
        {
            // CRC is emptied before hashing so the stored hash never feeds into its own input. As
            // a side effect, CRC is left empty, so a caller comparing against it must read CRC
            // first.
            CRC = "";
            // The hash covers the compact JSON, so it depends on these settings and on the
            // serialized property set. Save must keep hashing the same way, or stored CRCs stop
            // matching.
            return ProductsData.getCRC(JsonConvert.SerializeObject(this, new JsonSerializerSettings
            {
                Formatting = Formatting.None
            }));
        }

        /// <summary>
        /// Сохраняет JSON приложения
        /// </summary>
        public void Save()
        {
            // The hash is taken over the compact form with CRC empty; the file itself is written
            // indented, with CRC filled in.
            CRC = CalcCRC();

            var json = JsonConvert.SerializeObject(this, new JsonSerializerSettings()
            {
                Formatting = Formatting.Indented
            });

            // The write is retried exactly once. On a second failure the user sees a localized
            // error, and the exception is not rethrown.
            try
            {
                var path = Path.Combine(Settings.ProductsFolder, $"{Id}.json");
                path.WriteAllTextWithBackup(json);
            }
            catch (Exception e)
            {
                Core.Logger.LogService.Instance.Warning($"Error saving {Id}.json: {e.Message}");
                Core.Logger.LogService.Instance.Info($"Trying to save {Id}.json once more time!");

                try
                {
                    var path = Path.Combine(Settings.ProductsFolder, $"{Id}.json");
                    path.WriteAllTextWithBackup(json);
                }
                catch (Exception eTwice)
                {
                    Core.Logger.LogService.Instance.Warning($"Error saving {Id}.json: {eTwice.Message}");
                    MessageBox.ShowLocalized("Error.SaveGameData", Id);
                }
            }
        }
    }
}
