/*
 * Exponential smoothing of a scalar stream. The first Filter call returns its input unchanged, and
 * each later call returns alpha times the new sample plus (1 - alpha) times the previous output.
 * Example: previous output 10, input 20, alpha 0.25 gives 12.5.
 */
namespace Entities.Animation.AnimXCurves.Filtering
{
    public class LowpassFilter
    {
        private bool firstTime;

        private double hatXPrev;

        public LowpassFilter()
        {
            firstTime = true;
        }

        public double Last()
        {
            // Returns 0 if Filter has not been called yet.
            return hatXPrev;
        }

        public double Filter(double x, double alpha)
        {
            double hatX = 0;
            
            if (firstTime)
            {
                firstTime = false;
                hatX = x;
            }
            else
            {
                hatX = alpha * x + (1 - alpha) * hatXPrev;
            }
        
            hatXPrev = hatX;
        
            return hatX;
        }
    }
}
