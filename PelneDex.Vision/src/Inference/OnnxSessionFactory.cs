using Microsoft.ML.OnnxRuntime;

namespace PelneDex.Vision.Inference;

/// <summary>CPU execution provider, intra-op parallelism, all graph optimizations.</summary>
public static class OnnxSessionFactory
{
    public static InferenceSession Create(string modelPath, int intraOpThreads)
    {
        // The session keeps what it needs of the options, so they are released once it is made.
        using var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            InterOpNumThreads = 1,
            IntraOpNumThreads = Math.Clamp(intraOpThreads, 1, Environment.ProcessorCount),
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR
        };
        return new InferenceSession(modelPath, options);
    }
}
