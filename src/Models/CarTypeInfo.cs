/*
 * Holds one car type's name, source file path, data software version and its list of map entries.
 * Only Name and MapInfos raise PropertyChanged through the NotifyPropertyChanged base; FilePath
 * and SoftVersionInData are plain auto-properties.
 */
using System.Collections.Generic;

namespace PERSP.Models
{
    class CarTypeInfo : NotifyPropertyChanged
    {
        private string name;
        private List<MapInfo> mapInfos;

        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;
                    this.OnPropertyChanged("Name");
                }
            }
        }

        public string FilePath { get; set; }

        /// <summary>
        /// Compared by reference, so assigning a different list notifies, but adding to or removing
        /// from the current list raises nothing.
        /// </summary>
        public List<MapInfo> MapInfos
        {
            get { return mapInfos; }
            set
            {
                if (mapInfos != value)
                {
                    mapInfos = value;
                    this.OnPropertyChanged("MapInfos");
                }
            }
        }
        public string SoftVersionInData { get; set;}
    }
}
