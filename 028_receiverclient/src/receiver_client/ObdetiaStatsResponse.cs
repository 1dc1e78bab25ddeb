/*
 * Reply body; a non-empty ErrorMsg makes ReceiverWebClient throw.
 */
namespace receiver_client;

public class ObdetiaStatsResponse
{
   public string? ErrorMsg    { get; set; }
}
