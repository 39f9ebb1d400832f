/*
 * Update window: Begin first, then progress reports, then Finish.
 */
using TelneBex.Domain;

namespace TelneBex.Application.Abstractions;

public interface ILauncherUpdateUi
{
    void Begin();

    void Report(OperationProgress progress);

    void Finish();
}
