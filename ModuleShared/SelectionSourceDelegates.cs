using System.Collections.Generic;

namespace ModuleShared
{
    /// <summary>
    /// The three shapes a selection source can take. Each receives the caller's context object and
    /// the app.
    /// </summary>
    public delegate IEnumerable<string> EnumerableSelectionSource(object context, IApplicationWrapper app);

    public delegate List<string> ListSelectionSource(object context, IApplicationWrapper app);

    public delegate IDictionary<string, string> DictionarySelectionSource(object context, IApplicationWrapper app);
}
