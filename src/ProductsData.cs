/*
 * Loads the saved per-application records once, when the class is first touched, and keeps them in
 * one list that GetData, AddData and DeleteData read and change. A legacy single products.json is
 * migrated first: it is read, renamed, split into one file per record through ProductData.Save,
 * and loading stops there. Otherwise each Id.json in the products folder is read, with its .backup
 * copy as the fallback. Records left mid-install are marked Suspended, pending deletions are
 * carried out, and uninstalled records are reset and saved again.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Launcher
{
    /// <summary>
    /// Коллекция данных о приложениях
    /// </summary>
    public static class ProductsData
    {
        /// <summary>
        /// Shared list of loaded records; every lookup goes through GetData.
        /// </summary>
        private static List<ProductData> Instance;

        /*
         * Конструктор
         */
        static ProductsData()
        {
            // Миграция старой версии
            if (File.Exists(Path.Combine(Settings.DataFolder, "products.json")))
            {
                // A null result here would fail in the foreach below, so the migration depends on
                // the legacy file holding a JSON array.
                Instance = JsonConvert.DeserializeObject<List<ProductData>>(File.ReadAllText(Path.Combine(Settings.DataFolder, "products.json")));
                // The legacy file is renamed, so the migration branch does not run again on the
                // next start.
                File.Move(Path.Combine(Settings.DataFolder, "products.json"), Path.Combine(Settings.DataFolder, "_products.json"));

                foreach (var item in Instance)
                    item.Save();
                return;
            }

            /*
             * Загружаем конфиги
             */
            if (Instance == null)
                Instance = new List<ProductData>();

            // The pattern matches only names ending in .json, so .json.backup files are not loaded
            // as records.
            var jsonFiles = Directory.GetFiles(Settings.ProductsFolder, "*.json");// найденные файлы

            var backupFiles = Directory.GetFiles(Settings.ProductsFolder, "*.json.backup");

            foreach (string jsonFile in jsonFiles)
            {
                ProductData pd = null;
                try
                {
                    pd = JsonConvert.DeserializeObject<ProductData>(File.ReadAllText(Path.Combine(jsonFile)));

                    // Deserializing an empty file gives null, so it is turned into an exception to
                    // reach the backup fallback.
                    if (pd is null)
                        throw new Exception("File is empty");
                }
                catch (Exception e)
                {
                    Core.Logger.LogService.Instance.Warning("Error occued while loading " + jsonFile + ": " + e.Message);

                    // Пробуем использовать резервную копию файла
                    if (File.Exists(jsonFile + ".backup"))
                    {
                        try
                        {
                            Core.Logger.LogService.Instance.Info("Backup file found for " + jsonFile + ". Trying to use it instead.");
                            pd = JsonConvert.DeserializeObject<ProductData>(File.ReadAllText(Path.Combine(jsonFile + ".backup")));
                        }
                        catch (Exception eBackup)
                        {
                            Core.Logger.LogService.Instance.Warning("Error occued while loading " + jsonFile + ".backup: " + eBackup.Message);
                        }
                    }
                }

                if (pd != null)
                {
                    // The stored CRC on the left is read before CalcCRC clears the CRC field, so
                    // the saved checksum is what gets compared. A mismatch is only logged, and the
                    // record still loads.
                    if (pd.CRC != pd.CalcCRC())
                        Core.Logger.LogService.Instance.Warning("Cannot load '" + jsonFile + "'. Wrong CRC.");

                    // Смотрим состояние приложения
                    if (pd.State == ProductState.Installing || pd.State == ProductState.Loading)
                        pd.State = ProductState.Suspended;
                    // An unfinished deletion is finished here. If it fails, State stays Deleting,
                    // so the next start tries again.
                    if (pd.State == ProductState.Deleting)
                    {
                        try
                        {
                            if (Directory.Exists(pd.InstallFolder))
                                Directory.Delete(pd.InstallFolder, true);
                            pd.State = ProductState.None;
                        }
                        catch (Exception e)
                        {
                            Core.Logger.LogService.Instance.Warning("Cannot delete folder " + pd.InstallFolder + ": " + e.Message);
                            MessageBox.ShowLocalized("Error.DeleteGame", e.Message);
                        }
                    }
                    if (pd.State == ProductState.None)
                    {
                        pd.Build = 0;
                        pd.Version = "0.0.0.0";
                        pd.Save();
                    }

                    Instance.Add(pd);
                }
            }

            if (Instance == null)
                Instance = new List<ProductData>();
        }

        /*
         * Методы
         */
        /// <summary>
        /// Возвращает данные о приложении
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public static ProductData GetData(int Id)
        {
            // Returns null both for an empty list and for an Id that is not found.
            if (Instance == null || Instance.Count == 0)
                return null;
            return Instance.FirstOrDefault(f => f.Id == Id);
        }

        /// <summary>
        /// Добавляет данные о приложении
        /// </summary>
        /// <param name="newData"></param>
        public static void AddData(ProductData newData)
        {
            // A record whose Id is already present is ignored and not saved.
            if (GetData(newData.Id) == null)
            {
                Instance.Add(newData);
                newData.Save();
            }
        }

        /// <summary>
        /// Удаляет данные о приложении
        /// </summary>
        /// <param name="Id"></param>
        public static void DeleteData(int Id)
        {
            // Removes the record from memory only. For an unknown Id, Remove(null) finds nothing
            // and the list is unchanged.
            Instance.Remove(GetData(Id));
        }

        /// <summary>
        /// Returns the SHA1 of the UTF-8 text as uppercase hex, two digits per byte, so the result
        /// always has 40 characters. For example, byte 0x0A becomes "0A".
        /// </summary>
        public static string getCRC(string text)
        {
            String hash = String.Empty;
            using (SHA1 sha1 = SHA1.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(text); // переводим строку в байт-массив
                var hashbytes = sha1.ComputeHash(bytes); // вычисляем хеш

                    for (int i = 0; i < hashbytes.Length; i++)
                    hash += hashbytes[i].ToString("X2").ToUpper();
                return hash;
            }
        }
    }

    /// <summary>
    /// Data for a balloon notification, passed through ProductsList.ShowBaloon to its subscribers.
    /// </summary>
    public struct ShowBaloonArgs
    {
        public System.Windows.Media.Imaging.BitmapImage Logo { get; set; }
        public string Header { get; set; }
        public string Text { get; set; }
    }
}
