/*
 * Declares access to a held base action, its type and the Guid that identifies it.
 */
using System;

namespace Entities.Animation.Actions
{
    public interface IActionReference
    {
        Type GetBaseActionType();

        BaseAction GetBaseAction();

        void SetBaseAction(BaseAction action);

        void SetActionID(Guid newId);

        Guid GetActionID();
    }
}
