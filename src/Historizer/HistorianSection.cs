/*
 * Options for the section named by SectionName: whether historizing runs, the database connection,
 * cluster replication, buffer and batch limits, and the retry delays used after failed writes.
 */
using System;
using System.Collections.Generic;

namespace Telvalor.Techno.Historizer
{
  public class HistorianSection
  {
    public const string SectionName = "Historian";
    public bool IsEnabled { get; set; } = true;

    public bool IsReplicated { get; set; }
    public string ClusterName { get; set; } = string.Empty;
    
    public string ConnectionString { get; set; }
    
    public string? SslCaToken { get; set; }
    
    public int HistoryDeepInMonths { get; set; } = 12;
    
    public int StreamerDeepInHours { get; set; } = 1;
    
    public int InMemoryBufferQueueSize { get; set; }
    
    /// <summary>
    /// Each entry is one retry delay before another attempt; with an empty list a failed write is
    /// tried once only.
    /// </summary>
    public List<TimeSpan> ConnectionBackoffs { get; set; } = new();

    public int MaxStreamBatchSize { get; set; } = 1048576;
  }
}
