using Xunit;

namespace CommonClient.Tests
{
    // Tests that change process-wide state (UserClient, GlobalSettings, environment, files in the working folder) run alone
    [CollectionDefinition("Process-wide state", DisableParallelization = true)]
    public class ProcessWideState
    {
    }
}
