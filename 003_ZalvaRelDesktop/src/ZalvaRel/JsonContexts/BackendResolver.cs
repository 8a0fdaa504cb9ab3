/*
 * Chooses a formatter for a backend name from a fixed, ordered list, and returns a shared default
 * when no entry accepts the name.
 */
using System.Linq;
using SessionExport;

namespace JsonContexts;

internal static class BackendResolver
{
    /// <summary>
    /// Order decides ties: the first entry that accepts a name wins.
    /// </summary>
    private static readonly ISemanticDetailsFormatter[] Presentations =
    {
        new SemanticDetailsPresenter(),
        new SemanticDetailsProvider()
    };

    private static readonly ISemanticDetailsFormatter Default = new SemanticCounterDescriptor();

    public static ISemanticDetailsFormatter FindHandler(string backend) =>
        Presentations.FirstOrDefault(presentation => presentation.IsSemanticName(backend)) ?? Default;
}
