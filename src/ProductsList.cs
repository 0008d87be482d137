using _belraDex.Public;
using Core.Logger;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Threading;

namespace Launcher
{
    /// <summary>
    /// Список продуктов (игр)
    /// </summary>
    public sealed class ProductsList : INotifyPropertyChanged
    {
        /// <summary>
        /// 900000 ms.
        /// </summary>
        private const int MAINTENANCE_CHECK_INTERVAL = 1000 * 60 * 15; //15 минут
        private static ProductsList instance;

        /// <summary>
        /// Экземпляр списка
        /// </summary>
        public static ProductsList Instance
        {
            get
            {
                if (instance == null)
                    instance = new ProductsList();
                return instance;
            }
        }

        /// <summary>
        /// Элементы списка
        /// </summary>
        public List<Product> Items
        {
            get; private set;
        }

        Product selectedItem;

        /// <summary>
        /// Текущий выбраный элемент списка. По этому/этим элементам будет выполняться скачивание/запуск/удаление
        /// </summary>
        public Product SelectedItem
        { get => selectedItem; set
            {
                if (selectedItem == value)
                    return;
                selectedItem = value;
                NotifyPropertyChanged("SelectedItem");

                // Restarting the timer makes the next check use the newly selected item's
                // maintenance time.
                MaintenanceTimer.Stop();
                AjustMaintenanceTimerInterval();
                MaintenanceTimer.Start();
            }
        }

        /// <summary>
        /// Запущеный приложения
        /// </summary>
        public Product RunningItem
        {
            // Null when no product is running.
            get => Items.Where(w => w.IsRunning).FirstOrDefault();
        }

        /// <summary>
        /// Событие изменения свойства
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        System.Timers.Timer MaintenanceTimer;
        private ProductsList()
        {
            Items = new List<Product>();
           
            // System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread.
            MaintenanceTimer = new Timer(MAINTENANCE_CHECK_INTERVAL); //15 minutes check
            MaintenanceTimer.AutoReset = true;
            MaintenanceTimer.Elapsed += MaintenanceCheckTimer;
            MaintenanceTimer.Start();
        }

        public void AjustMaintenanceTimerInterval()
        {
            // Without maintenance info the current interval is kept.
            if (SelectedItem == null || SelectedItem.Maintenance == null)
            {
                return;
            }

            // timeleft is in seconds. Example: timeleft 120 gives an interval of (120 + 5..29) *
            // 1000, i.e. 125000 to 149000 ms. A timeleft of 900 or more falls back to 15 minutes.
            if (SelectedItem.Maintenance.timeleft > 0 &&
                SelectedItem.Maintenance.timeleft*1000 < MAINTENANCE_CHECK_INTERVAL) //небольшое ожидание, только если таймер становится меньше заранее установленного интервала
            {
                // следующая проверка - по окончании техработ,
                // заодно добавляем немного рандома в тайминг
                Random r = new Random();
                MaintenanceTimer.Interval = (SelectedItem.Maintenance.timeleft + r.Next(5, 30))*1000;
            }
            else
            {
                // проверяем раз в 15 минут
                MaintenanceTimer.Interval = MAINTENANCE_CHECK_INTERVAL;
            }
        }

        /// <summary>
        /// Runs on a timer thread, and only for the item selected at the moment it fires.
        /// </summary>
        public async void MaintenanceCheckTimer(object sender, ElapsedEventArgs e)
        {
            var selected = SelectedItem;
            if (selected == null)
                return;

            await selected.CheckForMaintenance(); // не проверяем внутренний стейт, т.к. возможно сервера еще не обновились. вместо проверки используем результат ошибки
            AjustMaintenanceTimerInterval();
        }

        /// <summary>
        /// Получает список игр от сервера
        /// </summary>
        /// <returns></returns>
        public async Task GetItemsList()
        {
            // очищаем список, чтоб по сто раз не добавлялись эти проекты
            Items.Clear();

            // Items was cleared first, so a repeated call rebuilds the list instead of appending
            // to it.
            Core.Logger.LogService.Instance.Info("Aqquiring games list");
            try
            {
                List<Project> serverProjects = await RestApi.API.GetUserProjects();
                try
                {
                    // Projects are ordered by their "default" sort value. Any failure here,
                    // including a null list, is swallowed and the server order is kept.
                    serverProjects = serverProjects.OrderBy(o => o.sort.Where(w => w.key == "default").Select(s => s.value).FirstOrDefault()).ToList();
                }
                catch { }

                if (serverProjects != null)
                {
                    foreach (Project project in serverProjects)
                    {
                        // Settings and update checks run one product at a time, before each
                        // product is added, so the whole list waits on the slowest server calls.
                        Product product = new Product(project, this);
                        product.CheckState();
                        await product.GetSettings();
                        await product.CheckForUpdates();
                        Items.Add(product);
                    }
                }

                // получаем из кеша послений запущеный продукт и указываем его выбраным
                Product selected = Items.FirstOrDefault(f => f.Id == Settings.Instance.LastSelectedGame);

                // Отсылаем в диспатчер, т.к. этот метод запускаечтся в отдельном потоке и может вызывать исключения при изменении SelectedItem
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => SelectedItem = selected ?? Items.FirstOrDefault()));
            }
            catch (Exception e)
            {
                // A failure part-way leaves Items holding the products added so far.
                Core.Logger.LogService.Instance.Warning(e.Message);
                MessageBox.ShowLocalized("Error.GetGameList");
            }
        }

        /// <summary>
        /// Получает последнюю версию приложения
        /// </summary>
        /// <returns></returns>
        public async Task GetLatestVersion()
        {
            foreach (Product product in Items)
            {
                // Products are queried one after another, not in parallel.
                await product.GetLatestVersion();
            }
        }

        public event ShowBaloonHandler ShowBaloonEvent;

        public void ShowBaloon(object sender, ShowBaloonArgs e)
        {
            ShowBaloonEvent?.Invoke(sender, e);
        }

        /// <summary>
        /// Очищает все загруженные продукты (сбрасывает все загруженные параметры)
        /// </summary>
        public void Clear()
        {
            // Clearing the selection restarts the timer. Later ticks return early until something
            // is selected again.
            SelectedItem = null;
            Items.Clear();
        }
    }
}
