/*
 * Holds the settings for one signing batch: its id, signing key, document count, the endpoints for
 * fetching, posting, downloading files and cancelling, client details sent with signatures, and
 * the deadline.
 */
using System;

namespace GARDELIX
{
    public class DocumentsBatch
    {
        public string Id { get; set; }

        public KeyInstance Key { get; set; }

        public int DocumentsCount { get; set; }

        public string GardelixGetUrl { get; set; }
        public string GardelixPostUrl { get; set; }

        // Нужен для получения данных из файлов, вложенных в подписываемый объект
        public string GardelixFileUrl { get; set; }
        public string GardelixCancelUrl { get; set; }

        public string MacAddress { get; set; }

        public DateTime Deadline { get; set; }

        public string GardelixSysInfo { get; set; }
    }
}
