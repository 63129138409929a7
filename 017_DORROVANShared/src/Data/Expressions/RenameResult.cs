using System.Collections.Generic;

namespace DORROVAN.Shared.Data.Expressions
{
    /// <summary>
    /// Outcome of <see cref="ExpressionRenamer.PropagateKeywordRename"/>: the rename and each
    /// (template id, binding id) pair whose formula was rewritten.
    /// </summary>
    public sealed class RenameResult
    {
        public string OldName;
        public string NewName;
        public int AffectedFormulaCount;
        public List<(string TemplateId, string BindingId)> AffectedFormulas;
    }
}
