/*
 * Message and reply shapes for posting process statistics: a list of process DTOs and the counts
 * the server returns.
 */
using System.Collections.Generic;

namespace VirtFsService.Notification
{
    public class FaStatMessage
    {
        public List<ProcessDto> Entities { get; set; } = [];
    }

    public class ResponseData
    {
        public bool Success { get; set; }
        public int ModifiedCount { get; set; }
        public int UpsertedCount { get; set; }
        public int MatchedCount { get; set; }
    }
}
