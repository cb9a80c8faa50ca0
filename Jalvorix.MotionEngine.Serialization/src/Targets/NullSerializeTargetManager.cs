/*
 * Every CreateTarget call returns a new NullSerializeTarget, whose Target getter throws
 * NotImplementedException. Prepare and Dispose do nothing.
 */
namespace Jalvorix.MotionEngine.Serialization.Targets;

public class NullSerializeTargetManager : ISerializeTargetManager
{
    public void Dispose()
    {

    }

    public void Prepare()
    {

    }

    public ISerializeTarget CreateTarget(string targetName)
    {
        return new NullSerializeTarget();
    }
}

public class NullSerializeTarget : ISerializeTarget
{
    public void Dispose()
    {

    }

    public System.IO.Stream Target
    {
        get { throw new System.NotImplementedException(); }
    }
}
