/*
 * Carries the metadata of one map entry: a numeric ID, a file name, a status byte, a data version
 * and size, two description texts, and several address and size pairs. Only Description and
 * EnDescription raise PropertyChanged, and only when the new text differs; every other property
 * wraps its field and notifies nothing.
 */
using System;

namespace PERSP.Models
{
    class MapInfo : NotifyPropertyChanged
    {
        private Int32 id;
        private string fileName;
        private byte mapStatus;
        private string dataVersion;
        private Int32 dataSize;
        private string description;
        private string enDescritption;
        private Int32 address;
        private Int32 size;
        private Int32 jPAddress;
        private Int32 jPSize;
        private Int32 eNAddress;
        private Int32 eNSize;
        private Int32 mapDataAddress;
        private Int32 mapDataSize;

        public int ID { get => id; set => id = value; }
        public string FileName { get => fileName; set => fileName = value; }
        public byte MapStatus { get => mapStatus; set => mapStatus = value; }
        public string DataVersion { get => dataVersion; set => dataVersion = value; }
        public int DataSize { get => dataSize; set => dataSize = value; }
        /// <summary>
        /// Assigning the same text again raises no event, since string inequality compares by
        /// value.
        /// </summary>
        public string Description { get => description; set {
                if (description != value)
                {
                    description = value;
                    this.OnPropertyChanged("Description");
                }
            } }
        public string EnDescription { get => enDescritption; set
            {
                if (enDescritption != value)
                {
                    enDescritption = value;
                    this.OnPropertyChanged("EnDescription");
                }
            }
        }
        /// <summary>
        /// Changes to these address and size values raise no notification, so a binding to them
        /// picks up a new value only when the binding itself refreshes.
        /// </summary>
        public int Address { get => address; set => address = value; }
        public int Size { get => size; set => size = value; }
        public int JPAddress { get => jPAddress; set => jPAddress = value; }
        public int JPSize { get => jPSize; set => jPSize = value; }
        public int ENAddress { get => eNAddress; set => eNAddress = value; }
        public int ENSize { get => eNSize; set => eNSize = value; }
        public int MapDataAddress { get => mapDataAddress; set => mapDataAddress = value; }
        public int MapDataSize { get => mapDataSize; set => mapDataSize = value; }
    }
}
