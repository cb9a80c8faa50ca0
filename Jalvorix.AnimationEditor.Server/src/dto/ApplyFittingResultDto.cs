/*
 * Carries the result of applying a curve fit: the evaluated fitted curve together with the curve's
 * key state.
 */
namespace Jalvorix.AnimationEditor.Server.dto
{
    public class ApplyFittingResultDto
    {
        public ApplyFittingResultDto(EvaluatedCurveDto fittedCurve, AnimationCurveDto curveState)
        {
            FittedCurve = fittedCurve;
            CurveState = curveState;
        }

        public EvaluatedCurveDto FittedCurve { get; set; }
        public AnimationCurveDto CurveState { get; set; }
    }
}
