/*
 * Model objects expose a version number plus creation and modification timestamps.
 */
namespace quaritor.Neptune
{
    public interface INeptuneObject
    {
        int ModelVersion { get; set; }
        long CreatedAt { get; set; }
        long ModifiedAt { get; set; }
    }
}
