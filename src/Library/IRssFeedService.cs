/*
 * Declares a service that fills RssItemsByExpansion from a feed URL, with optional progress
 * reporting during the download.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalnerex.DTOs;
using Dalnerex.Enums;

namespace Dalnerex.Library;

public interface IRssFeedService
{
    /// <summary>
    /// Expansion, <newsCategories,<NewsItems>>
    /// </summary>
    Dictionary<Expansion, List<List<RssItem>>> RssItemsByExpansion { get; }
    Task DownloadRssItemsByExpansion(string feedUrl, IProgress<double> progress = null);
}
