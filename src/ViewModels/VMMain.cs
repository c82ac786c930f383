/*
 * View model for the main window. It loads map packages from .spd files in the Files folder and
 * reads version and protect state from the device behind IPERConnection. It can also write a
 * chosen map to that device. At startup it picks the UI language, parses each file's header into
 * CarTypeInfo and MapInfo entries using one of two layouts, then starts a status read. A write
 * runs on a pool thread: it connects, checks the REV value and protect state, cuts and
 * decompresses the map's data, patches the first 256-byte page, then erases and writes seven
 * blocks before sending RequestDataReflection. IsReadStatus and IsWriting are shared flags that
 * the commands' CanExecute checks use to keep reads, writes, language switches and closing from
 * overlapping.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using PERSP.Models;
using PERSP.Properties;
using PERSP.Models.PER_Connection;
using PERSP.Views;

namespace PERSP.ViewModels
{
    /// <summary>
    /// Bindable state goes through OnPropertyChanged from the base class; every setter here raises
    /// it only when the value changes, and several are set from a pool thread during reads and
    /// writes.
    /// </summary>
    class VMMain : NotifyPropertyChanged
    {
        #region Member
        /// <summary>
        /// After a load, index 0 holds an entry with only a Name from the StrPleaseSelectCarType
        /// resource and null MapInfos; parsed files follow it.
        /// </summary>
        private List<CarTypeInfo> carTypeInfos;
        private CarTypeInfo selectedCarTypeInfo;
        private MapInfo selectedMapInfo;
        private string processStatus;
        /// <summary>
        /// Relative path, so Directory.Exists and Directory.GetFiles resolve it against the
        /// process's current directory.
        /// </summary>
        private const string folder = "Files";
        private IPERConnection pERConnection;
        /// <summary>
        /// Size of an .spd header: text fields end at 160 and the map count int sits at 160. Map
        /// records (1.1 layout) or the address table (1.2 layout) begin at this offset.
        /// </summary>
        private const int metaDataCartypeSize = 176;
        /// <summary>
        /// In the 1.1 layout, offset from a map record's start to its compressed data, just past
        /// the size int at record offset 428.
        /// </summary>
        private const int metaDataMapSize = 432;
        /// <summary>
        /// Total bytes counted in wroteSize over one full write, used as 100%: blocks 1 to 6 count
        /// 1024 each and block 7 counts 768, so 6×1024+768 = 6912.
        /// </summary>
        private const int writeDataMapSize = 6912;
        /// <summary>
        /// True for the whole status read; blocks writing, a second read and language switching.
        /// </summary>
        private bool isReadStatus;
        /// <summary>
        /// Empty or "Locked", set by readStatus and cleared at the start of each status read.
        /// </summary>
        private string dataLock;
        /// <summary>
        /// True from the start of onWrite's task until its finally; blocks closing, reading,
        /// language switching and another write.
        /// </summary>
        private bool isWriting;
        /// <summary>
        /// Bytes counted so far in the current write; reset to 0 before block 1 and raised by
        /// WriteData and by writeBlock4.
        /// </summary>
        private int wroteSize;
        #endregion

        #region Constructor						
        /// <summary>
        /// The order matters: the language dictionary must be in place before Title and any
        /// resource string is read. pERConnection must exist before onReadStatus, which starts here
        /// without being awaited.
        /// </summary>
        public VMMain()
        {
            initLanguage();
            SoftVersion = Utils.GetAppVersionString();
            Title = Utils.GetStringResource("StrSoftname") + "  " + SoftVersion;
            readCarTypeInfos(VMMain.folder);
            pERConnection = new PERConnection();
            onReadStatus();

            // Each CanExecute reads the shared flags. After a read or write ends,
            // CommandManager.InvalidateRequerySuggested makes WPF query them again.
            WriteCommand = new RelayCommand<MapInfo>(m => canWrite(), m => onWrite());
            ReadStatusCommand = new RelayCommand<object>(o => canReadStatus(), o => onReadStatus());
            ChangeLanguageCommand = new RelayCommand<object>(o => canChangeLanguage(), o => onChangeLanguage());
            // Subscribed so that the event raised by onChangeLanguage renames the first list
            // entry.
            LanguageChanged += onLanguageChanged;
            CloseCommand = new RelayCommand<object>(o => canClose(), o => onClose());
        }
        #endregion

        #region Close										
        public ICommand CloseCommand { get; set; }
        private bool canClose()
        {
            // Closing is refused while a write runs, so the process cannot shut down between a
            // block's erase and its writes; a status read does not block it.
            return !IsWriting;
        }
        private void onClose()
        {
            Application.Current.Shutdown();
        }
        #endregion

        #region SPD Data Read								
        /// <summary>
        /// 車種情報リスト
        /// </summary>
        public List<CarTypeInfo> CarTypeInfos
        {
            get { return this.carTypeInfos; }
            set
            {
                if (this.carTypeInfos != value)
                {
                    this.carTypeInfos = value;
                    OnPropertyChanged("CarTypeInfos");
                }
            }
        }

        /// <summary>
        /// 選択された車種情報
        /// </summary>
        public CarTypeInfo SelectedCarTypeInfo
        {
            get { return this.selectedCarTypeInfo; }
            set
            {
                if (this.selectedCarTypeInfo != value)
                {
                    this.selectedCarTypeInfo = value;
                    this.OnPropertyChanged("SelectedCarTypeInfo");
                    // Selecting a car type selects its first map. The first list entry has null
                    // MapInfos, so choosing it sets SelectedMapInfo to null, which keeps canWrite
                    // false.
                    this.SelectedMapInfo = this.selectedCarTypeInfo?.MapInfos?[0];
                }
            }
        }

        /// <summary>
        /// 選択された地図情報
        /// </summary>
        public MapInfo SelectedMapInfo
        {
            get { return this.selectedMapInfo; }
            set
            {
                if (this.selectedMapInfo != value)
                {
                    this.selectedMapInfo = value;
                    this.OnPropertyChanged("SelectedMapInfo");
                }
            }
        }

        /// <summary>
        /// 書き換え処理ステータス
        /// </summary>
        public string ProcessStatus
        {
            get { return this.processStatus; }
            set
            {
                if (this.processStatus != value)
                {
                    this.processStatus = value;
                    this.OnPropertyChanged("ProcessStatus");
                }
            }
        }

        /// <summary>
        /// ソフトタイトル
        /// </summary>
        public string Title { get; private set; }


        /// <summary>
        /// ソフトバージョン
        /// </summary>
        public string SoftVersion { get; private set; }

        /// <summary>
        /// SPDファイルを読んで、車種情報を取得
        /// </summary>
        /// <param name="folderPath"></param>
        private void readCarTypeInfos(string folderPath)
        {
            try
            {
                // The list is rebuilt on each call. The first entry is added before the folder
                // check, so it stays even when the folder is missing.
                this.CarTypeInfos = new List<CarTypeInfo>();
                this.CarTypeInfos.Add(new CarTypeInfo() { Name = Utils.GetStringResource("StrPleaseSelectCarType") });
                if (!Directory.Exists(folderPath))
                {
                    MessageBox.Show(Utils.GetStringResource("StrMessFolderNotFound"), Utils.GetStringResource("StrMessError"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                string[] pathStrings = Directory.GetFiles(folderPath);
                // The extension test is an exact, case-sensitive match, so a file ending in .SPD
                // is skipped.
                var pathList = pathStrings.Where(x => Path.GetExtension(x) == ".spd");
                foreach (var path in pathList)
                {
                    // Files that cannot be loaded, or whose header lacks a name or check pattern,
                    // give null and are left out.
                    var carTypeItem = this.readCartypeInfo(path);
                    if (carTypeItem != null)
                    {
                        this.CarTypeInfos.Add(carTypeItem);
                    }
                }

                // Selects the first entry, which in turn sets SelectedMapInfo to null.
                this.SelectedCarTypeInfo = this.CarTypeInfos?[0];
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Utils.GetStringResource("StrMessError"), MessageBoxButton.OK, MessageBoxImage.Hand);
                // On any error the list is emptied, first entry included, so nothing is left to
                // select.
                CarTypeInfos?.Clear();
            }
            finally
            {
                // Runs after success, early return or error alike.
                GC.Collect();
            }
        }

        /// <summary>
        /// spdメモリから車種情報を読む
        /// </summary>
        /// <param name="carTypeFile"></param>
        /// <returns></returns>
        private CarTypeInfo readCartypeInfo(string carTypeFile)
        {

            // Header layout read below, fixed-width UTF-8 fields: 0–31 setting, 32–47 data
            // version, 48–63 software version, 64–127 name, 128–159 check pattern, then the map
            // count int at 160. Returns null when Utils.GetMemoryByPath gives null.
            using (MemoryStream spdMemory = Utils.GetMemoryByPath(carTypeFile))
            {

                if (spdMemory == null)
                {
                    return null;
                }

                var carTypeItem = new CarTypeInfo();

                carTypeItem.FilePath = carTypeFile;

                string setting = Utils.GetString(spdMemory, 0, 32, Encoding.UTF8);

                string dataVersion = Utils.GetString(spdMemory, 32, 16, Encoding.UTF8);

                carTypeItem.SoftVersionInData = Utils.GetString(spdMemory, 48, 16, Encoding.UTF8);

                carTypeItem.Name = Utils.GetString(spdMemory, 64, 64, Encoding.UTF8);

                // A blank name or check pattern means the file is not used as a car type.
                if (string.IsNullOrEmpty(carTypeItem.Name))
                {
                    return null;
                }

                string checkPattern = Utils.GetString(spdMemory, 128, 32, Encoding.UTF8);

                if (string.IsNullOrEmpty(checkPattern))
                {
                    return null;
                }

                carTypeItem.MapInfos = new List<MapInfo>();

                // An empty software-version field selects the 1.1 layout with fixed-size records;
                // any text there selects the 1.2 layout with an address table. onWrite makes the
                // same choice to find the map data.
                if (string.IsNullOrEmpty(carTypeItem.SoftVersionInData))
                {
                    this.loadMapDatas_Ver_1_1(spdMemory, carTypeItem.MapInfos);
                }
                else
                {
                    this.loadMapDatas_Ver_1_2(spdMemory, carTypeItem.MapInfos);
                }

                return carTypeItem;
            }
        }

        /// <summary>
        /// spdメモリから地図データを読む(1.1)
        /// </summary>
        /// <param name="spdMemory"></param>
        /// <param name="mapInfos"></param>
        private void loadMapDatas_Ver_1_1(MemoryStream spdMemory, List<MapInfo> mapInfos)
        {
            mapInfos.Clear();
            int IDNO = Utils.GetInt(spdMemory, 160);
            // The count is the int at 160; zero or a negative count adds no maps.
            for (int i = 0; i < IDNO; i++)
            {
                // Records sit back to back with a stride of 8624 bytes from offset 176; e.g. index
                // 2 starts at 176 + 2×8624 = 17424.
                MapInfo mapItem = this.createVMMapInfoBySPDMemory_Ver_1_1(spdMemory, metaDataCartypeSize + (i * 8624), i);
                if (mapItem == null) continue;
                mapInfos.Add(mapItem);
            }
        }

        /// <summary>
        /// 地図データ情報を創る(1.1)
        /// </summary>
        /// <param name="spdMemory"></param>
        /// <param name="startAddress"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private MapInfo createVMMapInfoBySPDMemory_Ver_1_1(MemoryStream spdMemory, int startAddress, int index)
        {
            MapInfo mapItem = new MapInfo();
            // IDs are 1-based; onWrite turns an ID back into the record address with (ID - 1) ×
            // 8624.
            mapItem.ID = index + 1;

            // Record layout: 0 file name (16 bytes UTF-8), 16 data version (10), 26 status byte,
            // 28 Japanese description (200 bytes UTF-16), 228 English description (200 bytes
            // UTF-8), 428 compressed data size int.
            mapItem.FileName = Utils.GetString(spdMemory, startAddress + 0, 16, Encoding.UTF8);

            mapItem.DataVersion = Utils.GetString(spdMemory, startAddress + 16, 10, Encoding.UTF8);

            mapItem.MapStatus = Utils.GetByte(spdMemory, startAddress + 26);

            mapItem.Description = Utils.GetString(spdMemory, startAddress + 28, 200, Encoding.Unicode);

            mapItem.EnDescription = Utils.GetString(spdMemory, startAddress + 228, 200, Encoding.UTF8);

            int mapDataSize = Utils.GetInt(spdMemory, startAddress + 428);

            return mapItem;
        }

        /// <summary>
        /// spdメモリから地図データを読む(1.2)
        /// </summary>
        /// <param name="spdMemory"></param>
        /// <param name="mapInfos"></param>
        private void loadMapDatas_Ver_1_2(MemoryStream spdMemory, List<MapInfo> mapInfos)
        {
            int startAddress = metaDataCartypeSize;
            mapInfos.Clear();
            // The count at 160 gives the number of 8-byte table entries starting at 176, one per
            // map.
            int IDNO = Utils.GetInt(spdMemory, 160);
            for (int i = 0; i < IDNO; i++)
            {
                MapInfo mapItem = this.createVMMapInfoBySPDMemory_Ver_1_2(spdMemory, startAddress, i);
                mapInfos.Add(mapItem);
                startAddress = mapItem.Address + mapItem.Size;
            }
        }

        /// <summary>
        /// 地図データ情報を創る(1.2)
        /// </summary>
        /// <param name="spdMemory"></param>
        /// <param name="startAddress"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private MapInfo createVMMapInfoBySPDMemory_Ver_1_2(MemoryStream spdMemory, int startAddress, int index)
        {
            MapInfo mapItem = new MapInfo();
            mapItem.ID = index + 1;

            // The table entry for index i lies at 176 + i×8, with the address first and the size
            // at +4; e.g. index 2 reads offsets 192 and 196.
            mapItem.Address = Utils.GetInt(spdMemory, metaDataCartypeSize + index * 8);

            mapItem.Size = Utils.GetInt(spdMemory, metaDataCartypeSize + index * 8 + 4);

            // The record at Address holds: 0 file name, 16 data version, 26 status byte, then int
            // pairs at 28/32 (Japanese text address and size), 36/40 (English text address and
            // size) and 44/48 (compressed map data address and size). These addresses are used
            // directly as offsets into the whole file.
            mapItem.FileName = Utils.GetString(spdMemory, mapItem.Address + 0, 16, Encoding.UTF8);

            mapItem.DataVersion = Utils.GetString(spdMemory, mapItem.Address + 16, 10, Encoding.UTF8);

            mapItem.MapStatus = Utils.GetByte(spdMemory, mapItem.Address + 26);

            mapItem.JPAddress = Utils.GetInt(spdMemory, mapItem.Address + 28);

            mapItem.JPSize = Utils.GetInt(spdMemory, mapItem.Address + 32);

            mapItem.ENAddress = Utils.GetInt(spdMemory, mapItem.Address + 36);

            mapItem.ENSize = Utils.GetInt(spdMemory, mapItem.Address + 40);

            mapItem.MapDataAddress = Utils.GetInt(spdMemory, mapItem.Address + 44);

            mapItem.MapDataSize = Utils.GetInt(spdMemory, mapItem.Address + 48); // compress

            // Japanese text is read as UTF-16 and English as UTF-8, the same encodings as the 1.1
            // records.
            mapItem.Description = Utils.GetString(spdMemory, mapItem.JPAddress, mapItem.JPSize, Encoding.Unicode);

            mapItem.EnDescription = Utils.GetString(spdMemory, mapItem.ENAddress, mapItem.ENSize, Encoding.UTF8);
            return mapItem;
        }

        #endregion

        #region Language									
        /// <summary>
        /// 言語切り替え日本
        /// </summary>
        private static readonly ResourceDictionary jpSource = new ResourceDictionary()
        {
            Source = new Uri("..\\Languages\\Japanese.xaml", UriKind.Relative)
        };

        /// <summary>
        /// 言語切り替え英語
        /// </summary>
        private static readonly ResourceDictionary enSource = new ResourceDictionary()
        {
            Source = new Uri("..\\Languages\\English.xaml", UriKind.Relative)
        };

        /// <summary>
        /// 言語変更
        /// </summary>
        public event EventHandler LanguageChanged;

        /// <summary>
        /// Only "JP" and "EN" are assigned; setLanguageByName treats any value other than "JP" as
        /// English.
        /// </summary>
        private string language = "JP";

        public string Language
        {
            get { return this.language; }
            set
            {
                if (this.language != value)
                {
                    this.language = value;
                    this.OnPropertyChanged("Language");
                }
            }
        }

        public ICommand ChangeLanguageCommand { get; set; }

        private bool canChangeLanguage()
        {
            // Switching is refused during a read or write, since those report progress and errors
            // through resource strings.
            return !IsReadStatus && !IsWriting;
        }

        private void onChangeLanguage()
        {
            // The dictionary is applied and the choice saved before LanguageChanged is raised, so
            // handlers read strings in the new language.
            Language = Language == "JP" ? "EN" : "JP";
            setLanguageByName(Language);
            saveLanguageInSetting(Language);
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        private void initLanguage()
        {
            // With no stored choice, the OS culture decides and is saved at once, so later starts
            // keep it even if the OS culture changes.
            if (string.IsNullOrEmpty(Settings.Default.Language))
            {
                Language = this.getLanguageByOS();
                this.saveLanguageInSetting(Language);
            }
            else
            {
                Language = Settings.Default.Language;
            }
            this.setLanguageByName(Language);
        }

        private void onLanguageChanged(object sender, EventArgs e)
        {
            // Only the first entry's Name comes from a resource; car type names read from files
            // stay as they are.
            if (this.CarTypeInfos != null && this.CarTypeInfos.Count > 0)
            {
                this.CarTypeInfos[0].Name = Utils.GetStringResource("StrPleaseSelectCarType");
            }
        }

        private void saveLanguageInSetting(string language)
        {
            Settings.Default.Language = language;
            // Save persists the user settings, so the choice survives restarts.
            Settings.Default.Save();
        }

        private void setLanguageByName(string language)
        {
            // Slot 0 of the application's merged dictionaries is used as the language slot and
            // must exist before this runs. The reference checks skip replacing a dictionary that
            // is already active.
            if (language == "JP")
            {
                if (Application.Current.Resources.MergedDictionaries[0] != jpSource)
                {
                    Application.Current.Resources.MergedDictionaries[0] = jpSource;
                }
            }
            else
            {
                if (Application.Current.Resources.MergedDictionaries[0] != enSource)
                {
                    Application.Current.Resources.MergedDictionaries[0] = enSource;
                }
            }
        }

        private string getLanguageByOS()
        {
            // Only the culture ja-JP (case ignored) gives Japanese; a neutral "ja" or any other
            // culture gives English.
            if (CultureInfo.CurrentCulture.Name.ToLower() == "ja-jp")
            {
                return "JP";
            }
            else
            {
                return "EN";
            }
        }
        #endregion

        #region Status Read									
        /// <summary>
        /// PER接続状態
        /// </summary>
        public bool IsReadStatus
        {
            get { return this.isReadStatus; }
            set
            {
                if (this.isReadStatus != value)
                {
                    this.isReadStatus = value;
                    this.OnPropertyChanged("IsReadStatus");
                }
            }
        }

        /// <summary>
        /// PERソフトバージョン
        /// </summary>
        private string perVer = "**********";

        /// <summary>
        /// Holds the asterisk string until a read succeeds; onReadStatus restores it at the start
        /// of every read and on failure.
        /// </summary>
        public string PERVer
        {
            get { return this.perVer; }
            set
            {
                if (this.perVer != value)
                {
                    this.perVer = value;
                    this.OnPropertyChanged("PERVer");
                }
            }
        }

        /// <summary>
        /// PER地図データバージョン
        /// </summary>
        private string mapVer = "**********";

        /// <summary>
        /// Follows the same rules as PERVer, filled from RequestDataMonitorGetDataVersion.
        /// </summary>
        public string MapVer
        {
            get { return this.mapVer; }
            set
            {
                if (this.mapVer != value)
                {
                    this.mapVer = value;
                    this.OnPropertyChanged("MapVer");
                }
            }
        }

        /// <summary>
        /// PER地図データプロテクトステータス
        /// </summary>
        public string DataLock
        {
            get { return this.dataLock; }
            set
            {
                if (this.dataLock != value)
                {
                    this.dataLock = value;
                    this.OnPropertyChanged("DataLock");
                }
            }
        }

        /// <summary>
        /// PERステータスをリードする
        /// </summary>
        public ICommand ReadStatusCommand { get; set; }

        private bool canReadStatus()
        {
            // A read cannot start while another read or a write holds the connection.
            return !IsWriting && !IsReadStatus;
        }

        /// <summary>
        /// The method is async void, so the constructor and ReadStatusCommand do not wait for it.
        /// The work runs on a pool thread, and property changes are raised from that thread.
        /// </summary>
        private async void onReadStatus()
        {
            await Task.Run(() =>
            {
                try
                {
                    this.PERVer = "**********";
                    this.MapVer = "**********";
                    this.DataLock = "";
                    // Set before Connect, so the read, write and language commands count as
                    // disabled for the whole attempt.
                    IsReadStatus = true;

                    // A failed Connect leaves both versions as asterisks and DataLock empty, with
                    // no message.
                    if (pERConnection.Connect())
                    {
                        readStatus(pERConnection);
                    }
                }
                catch
                {
                    // Any request exception is swallowed and both versions reset, since readStatus
                    // may have set one before failing.
                    this.PERVer = "**********";
                    this.MapVer = "**********";
                }
                finally
                {
                    this.IsReadStatus = false;
                    // DisConnect runs even when Connect failed.
                    pERConnection.DisConnect();
                }
            });

            GC.Collect();
            // Runs after the await, once IsReadStatus is false, and makes WPF query every
            // command's CanExecute now instead of at the next input event.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// PERステータスをリードする
        /// </summary>
        /// <param name="pERConnection"></param>
        private void readStatus(IPERConnection pERConnection)
        {
            // Shared by the status read and by completeWrite. It needs an open connection and lets
            // request exceptions reach its caller.
            this.PERVer = pERConnection.RequestDataMonitorGetVersion();
            this.MapVer = pERConnection.RequestDataMonitorGetDataVersion();
            if (pERConnection.RequestProtectStatus() == true)
            {
                this.DataLock = "";
            }
            else
            {
                this.DataLock = "Locked";
            }
        }
        #endregion

        #region Writer										
        /// <summary>
        /// 書き換え中
        /// </summary>
        public bool IsWriting
        {
            get { return this.isWriting; }
            set
            {
                if (this.isWriting != value)
                {
                    this.isWriting = value;
                    this.OnPropertyChanged("IsWriting");
                }
            }
        }

        public ICommand WriteCommand { get; set; }

        /// <summary>
        /// Needs a selected map and no status read or write running.
        /// </summary>
        private bool canWrite()
        {
            return SelectedMapInfo != null && !IsReadStatus && !IsWriting;
        }

        /// <summary>
        /// Steps run in a fixed order, and a failing step returns at once. Every return and
        /// exception passes through the finally, which disconnects and clears IsWriting. Most
        /// failing steps show their own message before returning; a declined requirement dialog
        /// returns silently.
        /// </summary>
        private async void onWrite()
        {
            await Task.Run(() =>
            {
                try
                {
                    IsWriting = true;
                    ProcessStatus = Utils.GetStringResource("StrStarting");
                    // Blocks this pool thread until the requirement dialog closes, unless the
                    // acceptance is already stored in settings.
                    if (!this.userAcceptRequirement())
                    {
                        return;
                    }

                    if (!pERConnection.Connect())
                    {
                        Utils.ShowDispatcherMessage(Utils.GetStringResource("StrMessConnectPEFailed"), Utils.GetStringResource("StrMessError"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                    // REV must read 0 and the protect check must pass, or the user must unlock it,
                    // before anything is erased.
                    if (!checkREV(pERConnection))
                    {
                        return;
                    }
                    if (!checkProtect(pERConnection))
                    {
                        return;
                    }
                    // The .spd file is loaded again from the selected car type's path; if it can
                    // no longer be loaded, the write ends here with StrMessInvalidFile.
                    using (MemoryStream spdMemory = Utils.GetMemoryByPath(SelectedCarTypeInfo.FilePath))
                    {
                        if (spdMemory == null)
                        {
                            Utils.ShowDispatcherMessage(string.Format(Utils.GetStringResource("StrMessInvalidFile"), SelectedCarTypeInfo.FilePath), Utils.GetStringResource("StrMessError"), MessageBoxButton.OK, MessageBoxImage.Hand);
                            return;
                        }
                        // Progress starts at 0 for every write.
                        this.wroteSize = 0;
                        int mapAddress;
                        int mapDataAddress;
                        int mapDataSize;
                        if (string.IsNullOrEmpty(this.selectedCarTypeInfo.SoftVersionInData))
                        {
                            // 1.1 layout: e.g. map ID 3 gives record 176 + 2×8624 = 17424, data at
                            // 17424 + 432 = 17856, and the size int read at 17424 + 428.
                            mapAddress = metaDataCartypeSize + (SelectedMapInfo.ID - 1) * 8624;
                            mapDataAddress = mapAddress + metaDataMapSize;
                            mapDataSize = Utils.GetInt(spdMemory, mapAddress + 428);
                        }
                        else
                        {
                            // In version 1.2, the file offset of the compressed data and its length
                            // are both taken from the map record.
                            mapDataAddress = this.selectedMapInfo.MapDataAddress;
                            mapDataSize = this.selectedMapInfo.MapDataSize;
                        }

                        // The compressed slice is expanded into the image that the write blocks
                        // copy from; both streams are disposed after the blocks finish or fail.
                        using (MemoryStream mapMemory = Utils.CutMemory(spdMemory, mapDataAddress, mapDataSize))
                        using (MemoryStream writeMemory = Utils.Decompress(mapMemory))
                        {
                            // The image holds each target address 256 bytes higher: target 1024 is
                            // image offset 1280, target 2048 is 2304, and target 7680 is 7936.
                            int writeStartAddress = 1024 + 256;

                            // The data version and status byte live in the first 256-byte page.
                            // Both are patched before updateCheckSumStatus2 recomputes that page's
                            // last byte, which would otherwise no longer match them.
                            this.updateDataVersion(writeMemory, SelectedMapInfo.DataVersion, writeStartAddress);

                            if (!this.updateMapStatus(pERConnection, writeMemory, SelectedMapInfo.MapStatus, writeStartAddress))
                            {
                                return;
                            }

                            if (!this.updateCheckSumStatus2(writeMemory, writeStartAddress))
                            {
                                return;
                            }

                            // Shows 0% before block 1 begins.
                            ProcessStatus = string.Format("{0} {1}%", Utils.GetStringResource("StrWriting"), this.wroteSize * 100 / writeDataMapSize);
                            // Blocks go in order 1 to 7. A failure stops at once and leaves the
                            // blocks already written as they are.
                            if (!writeBlock1(pERConnection, writeMemory, writeStartAddress))
                            {
                                return;
                            }
                            if (!writeBlock2(pERConnection, writeMemory, writeStartAddress))
                            {
                                return;
                            }
                            if (!writeBlock3(pERConnection, writeMemory, writeStartAddress))
                            {
                                return;
                            }
                            if (!writeBlock4(pERConnection, writeMemory, writeStartAddress))
                            {
                                return;
                            }
                            if (!writeBlock5(pERConnection, writeMemory, writeStartAddress))
                            {
                                return;
                            }
                            if (!writeBlock6(pERConnection, writeMemory, writeStartAddress))
                            {
                                return;
                            }
                            if (!writeBlock7(pERConnection, writeMemory, writeStartAddress))
                            {
                                return;
                            }

                            // The reflection request is sent only after all seven blocks succeed.
                            if (!completeWrite(pERConnection))
                            {
                                return;
                            }

                            Utils.ShowDispatcherMessage(Utils.GetStringResource("StrMessWriteComplete"), Utils.GetStringResource("StrMessSuccess"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                    }
                }
                catch (Exception e)
                {
                    Utils.ShowDispatcherMessage(e.Message, Utils.GetStringResource("StrMessError"), MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                finally
                {
                    pERConnection.DisConnect();
                    this.IsWriting = false;
                }
            });

            GC.Collect();
            CommandManager.InvalidateRequerySuggested();
        }

        private void updateDataVersion(MemoryStream writeMemory, string dataVersion, int startAddress)
        {
            // Writes exactly 10 bytes at image offset startAddress+32 (target 1056). The UTF-8
            // version is cut at 10 bytes or padded with zeros; e.g. "1.05" becomes 4 text bytes
            // and 6 zeros.
            writeMemory.Seek(startAddress + 32, SeekOrigin.Begin);
            var versionBytes = Encoding.UTF8.GetBytes(dataVersion);
            for (int i = 0; i < 10; i++)
            {
                if (i < versionBytes.Length)
                {
                    writeMemory.WriteByte(versionBytes[i]);
                }
                else
                {
                    writeMemory.WriteByte(0);
                }
            }
        }

        private bool updateMapStatus(IPERConnection pERConnection, MemoryStream writeMemory, byte writeMapStatus, int startAddress)
        {
            // The device's current status byte is read first, and the write stops if that read
            // fails. The merged byte lands at page offset 20, the same offset it was read from on
            // the device.
            var perMapStatus = this.readMapStatusFromPER(pERConnection);
            if (perMapStatus == null)
            {
                return false;
            }
            writeMapStatus = setSPDMapStatusByPERMapStatus(perMapStatus.Value, writeMapStatus);
            writeMemory.Seek(startAddress + 20, SeekOrigin.Begin);
            writeMemory.WriteByte(writeMapStatus);
            return true;
        }

        private byte? readMapStatusFromPER(IPERConnection pERConnection)
        {
            using (var spdMemory = new MemoryStream())
            {
                // Reads the 256 bytes at target 1024 into a fresh stream and returns the byte at
                // offset 20.
                if (pERConnection.RequestRead(1024, 256, spdMemory, 0))
                {
                    spdMemory.Seek(20, SeekOrigin.Begin);
                    return (byte?)spdMemory.ReadByte();
                }
                else
                {
                    Utils.ShowDispatcherMessage(Utils.GetStringResource("StrMessReadStatus2MapFailed"), Utils.GetStringResource("StrMessError"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    return null;
                }
            }
        }

        private byte setSPDMapStatusByPERMapStatus(byte perMapStatus, byte spdMapStatus)
        {
            // When the device byte is 0x01, the file's byte is kept. For any other device byte,
            // 0x81 and the default branch behave alike: a file byte of 0x01 becomes 0x81, and
            // others are kept. E.g. device 0x81 with file 0x01 gives 0x81; device 0x01 with file
            // 0x01 gives 0x01.
            switch (perMapStatus)
            {
                case 0x01:
                    return spdMapStatus;
                case 0x81:
                    if (spdMapStatus == 0x01)
                    {
                        return 0x81;
                    }
                    else
                    {
                        return spdMapStatus;
                    }
                default:
                    if (spdMapStatus == 0x01)
                    {
                        return 0x81;
                    }
                    else
                    {
                        return spdMapStatus;
                    }
            }
        }

        private bool updateCheckSumStatus2(MemoryStream writeMemory, int startAddress)
        {
            // The page's first 255 bytes feed Utils.CheckSum, and the result goes in byte 255.
            // Utils.Verify is then called with the same split, as WriteData does for every chunk.
            byte statussum2Value = Utils.CheckSum(writeMemory, startAddress, 255);
            writeMemory.Seek(startAddress + 255, SeekOrigin.Begin);
            writeMemory.WriteByte(statussum2Value);
            if (!Utils.Verify(writeMemory, startAddress + 0, 255, startAddress + 255))
            {
                Utils.ShowDispatcherMessage(Utils.GetStringResource("StrMessBrokenData"), Utils.GetStringResource("StrMessError"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            return true;
        }

        private bool userAcceptRequirement()
        {
            // The stored acceptance skips the dialog. Otherwise the dialog runs on the UI thread
            // through the Dispatcher, since onWrite calls this from a pool thread. Only a true
            // result counts, so closing the dialog declines.
            if (Settings.Default.UserAcceptWrite)
            {
                return true;
            }
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var view = new ViewMessage() { Owner = Application.Current.MainWindow };
                bool? value = view.ShowDialog();
                if (value == true)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            });
        }

        private bool checkProtect(IPERConnection pERConnection)
        {
            if (pERConnection == null)
            {
                return false;
            }
            try
            {
                // A true result lets the write go on; readStatus shows an empty DataLock for the
                // same value. False opens the unlock dialog. A request exception is shown and ends
                // the write.
                switch (pERConnection.RequestProtectStatus())
                {
                    case true:
                        return true;
                    case false:
                        return unlockProtect(pERConnection);
                    default:
                        return false;
                }
            }
            catch (Exception e)
            {
                Utils.ShowDispatcherMessage(e.Message, Utils.GetStringResource("StrMessError"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        private bool unlockProtect(IPERConnection pERConnection)
        {
            // The unlock dialog receives the connection, and its result decides whether the write
            // proceeds; the pool thread waits until it closes.
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var viewEnterNumber = new ViewEnterLockNumbers(pERConnection) { Owner = Application.Current.MainWindow };
                var value = viewEnterNumber.ShowDialog();
                return value.Value;
            });
        }

        private bool checkREV(IPERConnection pERConnection)
        {
            // isSucceed is set only inside the callback, so it stays false if RequestDataMonitor
            // fails or never calls back. Bytes 22 and 23 of the monitor data, combined by
            // Utils.byte2Ushort, must give 0. IsWriting is cleared here on failure as well as in
            // onWrite's finally.
            var isSucceed = false;
            if (!pERConnection.RequestDataMonitor((data) =>
            {
                var rev = Utils.byte2Ushort(data[22], data[23]);
                if (rev == 0)
                {
                    isSucceed = true;
                }
                else
                {
                    this.IsWriting = false;
                    Utils.ShowDispatcherMessage(Utils.GetStringResource("StrMessCheckREVFailed"), Utils.GetStringResource("StrMessWarning"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }))
            {
                this.IsWriting = false;
                Utils.ShowDispatcherMessage(Utils.GetStringResource("StrMessReadREVFailed"), Utils.GetStringResource("StrMessError"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            return isSucceed;
        }

        private bool writeBlock1(IPERConnection pERConnection, MemoryStream spdMemory, int startAddress)
        {
            // Each writeBlockN erases block N, then writes chunks at target addresses from N×1024
            // upward, taking each chunk from the image at its target address plus 256.
            if (!eraseBlock(pERConnection, 1)) { return false; }
            if (!WriteData(pERConnection, 1024, 256, spdMemory, startAddress + 0 * 256)) { return false; }
            // One 768-byte chunk, targets 1280–2047, follows the 256-byte status page and
            // completes block 1.
            if (!WriteData(pERConnection, 1280, 768, spdMemory, startAddress + 1 * 256)) { return false; }
            return true;
        }

        private bool writeBlock2(IPERConnection pERConnection, MemoryStream spdMemory, int startAddress)
        {
            if (!eraseBlock(pERConnection, 2)) { return false; }
            if (!WriteData(pERConnection, 2048, 256, spdMemory, startAddress + 4 * 256)) { return false; }
            if (!WriteData(pERConnection, 2304, 256, spdMemory, startAddress + 5 * 256)) { return false; }
            if (!WriteData(pERConnection, 2560, 256, spdMemory, startAddress + 6 * 256)) { return false; }
            if (!WriteData(pERConnection, 2816, 256, spdMemory, startAddress + 7 * 256)) { return false; }
            return true;
        }

        private bool writeBlock3(IPERConnection pERConnection, MemoryStream spdMemory, int startAddress)
        {
            // Eight 128-byte chunks cover targets 3072–4095.
            if (!eraseBlock(pERConnection, 3)) { return false; }
            if (!WriteData(pERConnection, 3072, 128, spdMemory, startAddress + 8 * 256 + 0 * 128)) { return false; }
            if (!WriteData(pERConnection, 3200, 128, spdMemory, startAddress + 8 * 256 + 1 * 128)) { return false; }
            if (!WriteData(pERConnection, 3328, 128, spdMemory, startAddress + 8 * 256 + 2 * 128)) { return false; }
            if (!WriteData(pERConnection, 3456, 128, spdMemory, startAddress + 8 * 256 + 3 * 128)) { return false; }
            if (!WriteData(pERConnection, 3584, 128, spdMemory, startAddress + 8 * 256 + 4 * 128)) { return false; }
            if (!WriteData(pERConnection, 3712, 128, spdMemory, startAddress + 8 * 256 + 5 * 128)) { return false; }
            if (!WriteData(pERConnection, 3840, 128, spdMemory, startAddress + 8 * 256 + 6 * 128)) { return false; }
            if (!WriteData(pERConnection, 3968, 128, spdMemory, startAddress + 8 * 256 + 7 * 128)) { return false; }
            return true;
        }

        private bool writeBlock4(IPERConnection pERConnection, MemoryStream spdMemory, int startAddress)
        {
            if (!eraseBlock(pERConnection, 4)) { return false; }
            if (!WriteData(pERConnection, 4096, 512, spdMemory, startAddress + 12 * 256)) { return false; }
            if (!WriteData(pERConnection, 4608, 256, spdMemory, startAddress + 14 * 256)) { return false; }
            // Block 4 sends 768 bytes but counts 1024, which brings the total count to 6912 so
            // progress ends at 100%.
            this.wroteSize += 256;
            return true;
        }

        private bool writeBlock5(IPERConnection pERConnection, MemoryStream spdMemory, int startAddress)
        {
            if (!eraseBlock(pERConnection, 5)) { return false; }
            if (!WriteData(pERConnection, 5120, 256, spdMemory, startAddress + 16 * 256)) { return false; }
            if (!WriteData(pERConnection, 5376, 256, spdMemory, startAddress + 17 * 256)) { return false; }
            if (!WriteData(pERConnection, 5632, 256, spdMemory, startAddress + 18 * 256)) { return false; }
            if (!WriteData(pERConnection, 5888, 256, spdMemory, startAddress + 19 * 256)) { return false; }
            return true;
        }

        private bool writeBlock6(IPERConnection pERConnection, MemoryStream spdMemory, int startAddress)
        {
            // Eight 128-byte chunks cover targets 6144–7167.
            if (!eraseBlock(pERConnection, 6)) { return false; }
            if (!WriteData(pERConnection, 6144, 128, spdMemory, startAddress + 20 * 256 + 0 * 128)) { return false; }
            if (!WriteData(pERConnection, 6272, 128, spdMemory, startAddress + 20 * 256 + 1 * 128)) { return false; }
            if (!WriteData(pERConnection, 6400, 128, spdMemory, startAddress + 20 * 256 + 2 * 128)) { return false; }
            if (!WriteData(pERConnection, 6528, 128, spdMemory, startAddress + 20 * 256 + 3 * 128)) { return false; }
            if (!WriteData(pERConnection, 6656, 128, spdMemory, startAddress + 20 * 256 + 4 * 128)) { return false; }
            if (!WriteData(pERConnection, 6784, 128, spdMemory, startAddress + 20 * 256 + 5 * 128)) { return false; }
            if (!WriteData(pERConnection, 6912, 128, spdMemory, startAddress + 20 * 256 + 6 * 128)) { return false; }
            if (!WriteData(pERConnection, 7040, 128, spdMemory, startAddress + 20 * 256 + 7 * 128)) { return false; }
            return true;
        }

        private bool writeBlock7(IPERConnection pERConnection, MemoryStream spdMemory, int startAddress)
        {
            if (!eraseBlock(pERConnection, 7)) { return false; }
            // Block 7 covers targets 7168–7935: 768 bytes, the last ones counted toward 6912.
            if (!WriteData(pERConnection, 7168, 512, spdMemory, startAddress + 24 * 256)) { return false; }
            if (!WriteData(pERConnection, 7680, 256, spdMemory, startAddress + 26 * 256)) { return false; }
            return true;
        }

        private bool completeWrite(IPERConnection pERConnection)
        {
            // After RequestDataReflection succeeds, the status is read again on the same
            // connection, so PERVer, MapVer and DataLock show the new values.
            if (pERConnection.RequestDataReflection())
            {
                readStatus(pERConnection);
                return true;
            }
            else
            {
                Utils.ShowDispatcherMessage(Utils.GetStringResource("StrMessReflectionFailed"), Utils.GetStringResource("StrMessError"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        private bool eraseBlock(IPERConnection pERConnection, int block)
        {
            // Every block reports failure with the same message.
            if (!pERConnection.RequestErase(block))
            {
                Utils.ShowDispatcherMessage(Utils.GetStringResource("StrMessEraseAllMapsFailed"), Utils.GetStringResource("StrMessError"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            return true;
        }

        private bool WriteData(IPERConnection pERConnection, int requestAddress, int requestSize, MemoryStream memory, int memoryAddress)
        {
            // Utils.Verify gets the chunk's first requestSize - 1 bytes and its last byte, and
            // nothing is sent for a chunk that fails. After a send, requestSize is added to
            // wroteSize; e.g. after block 1, 1024 × 100 / 6912 = 14% by integer division.
            if (Utils.Verify(memory, memoryAddress, requestSize - 1, memoryAddress + requestSize - 1))
            {
                if (!pERConnection.RequestWriteWithoutErase(requestAddress, requestSize, memory, memoryAddress))
                {
                    Utils.ShowDispatcherMessage(Utils.GetStringResource("StrMessWriteFailed"), Utils.GetStringResource("StrMessError"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
                this.wroteSize += requestSize;
                ProcessStatus = string.Format("{0} {1}%", Utils.GetStringResource("StrWriting"), this.wroteSize * 100 / writeDataMapSize);
            }
            else
            {
                Utils.ShowDispatcherMessage(Utils.GetStringResource("StrMessBrokenData"), Utils.GetStringResource("StrMessError"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            return true;
        }
        #endregion

    }
}
