/*
 * Reads and rewrites the XML request file, which is a root element of Row elements with Id,
 * ServiceName, Action, Status, ActionTime and Comment attributes. GetPendingRequests collects rows
 * whose Status is "0" and then marks each one "1". UpdateRequest later records the outcome. Every
 * access opens the file exclusively, and both writers reload the whole document, edit one row and
 * save it over the old content. They retry when the file is locked.
 */
using System.Xml.Linq;
using Serilog;

namespace ServiceControlManager
{
    public class XmlQueueProcessor
    {
        private readonly Serilog.ILogger _logger;

        public XmlQueueProcessor(Serilog.ILogger logger)
        {
            _logger = logger;
        }

        public List<ServiceRequest> GetPendingRequests(string xmlPath)
        {
            var pending = new List<ServiceRequest>();

            try
            {
                // Opens with FileShare.None so no other process can change the file while it is
                // read. Unlike the writers, this read is not retried, so a locked file just yields
                // an empty list for this tick.
                using var stream = new FileStream(xmlPath, FileMode.Open, FileAccess.Read, FileShare.None);
                var doc = XDocument.Load(stream);
                foreach (var row in doc.Root!.Elements("Row"))
                {
                    // Rows with no Status, or with any value other than "0", are ignored.
                    if (row.Attribute("Status")?.Value == "0")
                    {
                        if (!int.TryParse(row.Attribute("Id")?.Value, out int id))
                        {
                            _logger.Warning("Skipping row with invalid Id={Id}.", row.Attribute("Id")?.Value);
                            continue;
                        }
                        pending.Add(new ServiceRequest
                        {
                            Id = id,
                            ServiceName = row.Attribute("ServiceName")?.Value ?? "",
                            Action = row.Attribute("Action")?.Value ?? ""
                        });
                    }
                }
                _logger.Information("Found {Count} pending request(s).", pending.Count);
            }
            catch (Exception ex)
            {
                // On a load or parse error, the error is logged, nothing is thrown, and the method
                // returns the rows gathered so far, usually none.
                _logger.Error(ex, "Error reading XML: {Path}", xmlPath);
            }

            // Marking happens only after the read stream is disposed, because each mark opens the
            // file exclusively again. Each mark is a separate load and save.
            foreach (var req in pending)
                MarkAsInProcess(xmlPath, req.Id);

            return pending;
        }

        private void MarkAsInProcess(string xmlPath, int id)
        {
            const int maxRetries = 3;
            // An IOException, taken as a lock, is retried after 500 ms and then 1000 ms. If the
            // third attempt fails, the general catch logs it and gives up.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    using var stream = new FileStream(xmlPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    var doc = XDocument.Load(stream);
                    var row = doc.Root!.Elements("Row")
                        .FirstOrDefault(r => r.Attribute("Id")?.Value == id.ToString());

                    // A row that has vanished since the read is skipped without logging.
                    if (row == null) break;

                    row.SetAttributeValue("Status", "1");
                    // The file is truncated and rewound before saving, so a shorter document
                    // leaves no old bytes at the end.
                    stream.SetLength(0);
                    stream.Seek(0, SeekOrigin.Begin);
                    doc.Save(stream);
                    _logger.Information("Id={Id} marked as In Process (Status=1).", id);
                    break;
                }
                catch (IOException) when (attempt < maxRetries)
                {
                    _logger.Warning("File locked. Retrying attempt {Attempt}...", attempt);
                    Thread.Sleep(500 * attempt);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to mark Id={Id} as In Process.", id);
                    break;
                }
            }
        }

        /// <summary>
        /// Uses the same locked reload, edit and save cycle as MarkAsInProcess. It overwrites
        /// Status, ActionTime and Comment, and adds them if they are missing.
        /// </summary>
        public void UpdateRequest(string xmlPath, int id, string status, string actionTime, string comment)
        {
            const int maxRetries = 3;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    using var stream = new FileStream(xmlPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    var doc = XDocument.Load(stream);
                    var row = doc.Root!.Elements("Row")
                        .FirstOrDefault(r => r.Attribute("Id")?.Value == id.ToString());

                    // A row that no longer exists is logged and not retried.
                    if (row == null)
                    {
                        _logger.Warning("Row Id={Id} not found.", id);
                        break;
                    }

                    row.SetAttributeValue("Status", status);
                    row.SetAttributeValue("ActionTime", actionTime);
                    row.SetAttributeValue("Comment", comment);
                    stream.SetLength(0);
                    stream.Seek(0, SeekOrigin.Begin);
                    doc.Save(stream);
                    _logger.Information("Updated Id={Id} Status={Status} ActionTime={Time} Comment={Comment}",
                        id, status, actionTime, comment);
                    break;
                }
                catch (IOException) when (attempt < maxRetries)
                {
                    _logger.Warning("File locked. Retrying attempt {Attempt}...", attempt);
                    Thread.Sleep(500 * attempt);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to update Row Id={Id}.", id);
                    break;
                }
            }
        }
    }
}
