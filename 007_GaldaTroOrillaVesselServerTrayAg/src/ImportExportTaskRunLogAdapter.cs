/*
 * Wraps task run log entries in display-ready rows held in an observable collection that a list
 * view can bind to, so refilling the collection updates the bound list in place.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GaldaTro.Orilla.Common.Models.Statistics;
using FrameworkClasses.Helpers;

namespace GaldaTro.Orilla.Vessel.Server.TrayAgent
{
    public class ImportExportTaskRunLogAdapter
    {
        public ObservableCollection<Item> Items = new ObservableCollection<Item>();

        public void SetItems(IEnumerable<TaskRunLogItem> taskRunLogItems)
        {
            // Clearing rather than replacing the collection keeps existing bindings to Items
            // valid.
            Items.Clear();

            foreach (var item in taskRunLogItems)
                Items.Add(new Item(item));
        }

        public class Item
        {
            private readonly TaskRunLogItem _item;
            
            public Item(TaskRunLogItem item)
            {
                _item = item;
            }

            public string Time => _item.DateTimeString;

            public string Successful => _item.SuccessfulRun ? "yes" : "no";

            public string Error => _item.Exception;

            /// <summary>
            /// Entries without attachments metadata fall back to an empty list, giving an
            /// AttachmentCount of 0.
            /// </summary>
            public List<string> Attachments => _item.GetMetaData("attachments", new List<string>());

            public int AttachmentCount => _item.GetMetaData("attachments", new List<string>()).Count;

            /// <summary>
            /// Returned as text, defaulting to "0" when the metadata key is absent.
            /// </summary>
            public string MessageCount => _item.GetMetaData("message_count", "0");
        }
    }
}
