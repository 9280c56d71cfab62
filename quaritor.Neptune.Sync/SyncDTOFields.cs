/*
 * Field names used as update keys for the modification and deletion timestamps in sync deltas.
 */
namespace quaritor.Neptune.Sync
{
    public class SyncDTOFields
    {
		public const string MODIFIED_AT = "modified_at";
		public const string DELETED_AT = "_deleted_at";
    }
}
