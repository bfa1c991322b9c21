/*
 * Holds the record of one USMT transfer run (what was selected, what was transferred, what failed
 * and where the result went) in a shape XmlSerializer can write. Callers fill the item lists.
 * UpdateTotalCount copies the list sizes into the stored count fields, and SaveToXml writes the
 * object out through ManifestUtil.Serialize, so the counts should be refreshed before saving.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using utilities;

namespace USMTUtils {
    public class UsmtBackupHistory {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(UsmtBackupHistory));

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create the object. This one
        /// also starts the three lists empty rather than null and sets a media-type default that an
        /// XML element can override during deserialization.
        /// </summary>
        public UsmtBackupHistory() {
            DestinationMediaType = USMTBackupMediaType.Inplace; // default value

            SelectedTransferItems = new List<string>();
            TransferredItems = new List<string>();
            TransferFailedItems = new List<UsmtTransferFailedItem>();
        }

        /// <summary>
        /// If it is never set, it is written as DateTime.MinValue.
        /// </summary>
        [XmlElement("TransferInitTime")]
        public DateTime TransferInitTime { get; set; }

        [XmlArray()]
        [XmlArrayItem("SelectedTransferItem", typeof(String), IsNullable = true)]
        public List<string> SelectedTransferItems { get; private set; }

        [XmlArray()]
        [XmlArrayItem("TransferredItem", typeof(String), IsNullable = true)]
        public List<string> TransferredItems { get; private set; }

        [XmlArray()]
        [XmlArrayItem("TransferFailedItem", typeof(UsmtTransferFailedItem), IsNullable = true)]
        public List<UsmtTransferFailedItem> TransferFailedItems { get; private set; }

        [XmlElement("TotalSelectedItemsCount")]
        public long TotalSelectedItemsCount { get; set; }

        [XmlElement("TotalTransferredItemsCount")]
        public long TotalTransferredItemsCount { get; set; }

        [XmlElement("TransferFailedItemsCount")]
        public long TransferFailedItemsCount { get; set; }

        [XmlElement("TotalTransferredSize")]
        public ulong TotalTransferredSize { get; set; }

        [XmlElement("DestinationMediaType")]
        public USMTBackupMediaType DestinationMediaType { get; set; }

        [XmlElement("ExternalDestinationMediaInfo")]
        public string ExternalDestinationMediaInfo { get; set; }

        [XmlElement("ExternalDestinationFolder")]
        public string ExternalDestinationFolder { get; set; }

        /// <summary>
        /// The counts are stored values, not computed on read, so they fall behind the lists until
        /// this runs. For example, 3 selected, 2 transferred and 1 failed items give 3, 2 and 1,
        /// and a null list counts as 0.
        /// </summary>
        public void UpdateTotalCount() {
            TotalSelectedItemsCount = SelectedTransferItems == null ? 0 : SelectedTransferItems.Count;
            TotalTransferredItemsCount = TransferredItems == null ? 0 : TransferredItems.Count;
            TransferFailedItemsCount = TransferFailedItems == null ? 0 : TransferFailedItems.Count;
        }

        public bool SaveToXml(string xmlFilePath) {
            return ManifestUtil.Serialize(this, xmlFilePath, true);
        }
    }

    [Serializable]
    public class UsmtTransferFailedItem {
        [XmlElement("ItemName")]
        public string ItemName { get; set; }

        [XmlElement("ErrorMessage")]
        public string ErrorMessage { get; set; }
    }
}
