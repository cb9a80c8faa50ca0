/*
 * Extends a bundle so its existing children can be re-run, undone and fed new values in place.
 * DoCommands re-runs the children without adding them to the list again. UndoCommands undoes them
 * first to last, unlike the reverse order of the base Undo. UpdateCommands passes values to
 * children by position.
 */
namespace EntitiesUserFunctions.Interfaces
{
    public abstract class BundleContinuousCommand:BundleCommands, ICommandContinuousUpdate
    {
        public abstract bool Update(object newValue, bool updateNewValue = true);

        protected abstract void InitCommands();
        
        public void DoCommands()
        {
            foreach (ICommand command in Commands)
            {
                Do(command,false);
            }
        }

        public void UndoCommands()
        {
            foreach (ICommand command in Commands)
            {
                Undo(command);
            }
        }

        
        /// <summary>
        /// Example: with three children and two values this returns false and updates nothing.
        /// Children that are not ICommandContinuousUpdate are skipped but still use up their value.
        /// </summary>
        public bool UpdateCommands(object[] newValues, bool updateNewValue = true)
        {
            if(Commands is null || Commands.Count==0)
                return false;
            
            if(newValues.Length!=Commands.Count)
                return false;

            for (int i = 0, count=Commands.Count; i < count; i++)
            {
                if(Commands[i] is ICommandContinuousUpdate continuousUpdate)
                    continuousUpdate.Update(newValues[i],updateNewValue);
            }
            return true;
        }
    }
}
