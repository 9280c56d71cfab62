namespace quaritor.Neptune.Pipeline
{
    /// <summary>
    /// Marks a pipeline step; the pipeline finds its methods by their execution attributes.
    /// </summary>
    public interface IBehaviour
    {
    }
}
