namespace Entities.Abstractions.Generics
{
    //NOTE: NOT A USER EDITABLE THING (it can edit though...eh...not really (adding it to users just removes exta properties like Count, Capacity...but rarely anything is assinged to them which would cause issues - so can be loaded)
    //it's the readonly eventlist for the editors
    
    public interface IReadOnlyEventList : IEventCollection
    {
        /// <summary>
        /// Gives editors indexed read access without knowing the element type.
        /// </summary>
        public new object this[int index] { get; }
    }
}
