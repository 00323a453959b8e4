/*
 * Two-step creation flow numbered from 1, so StepTwo is 2 and 0 is undefined.
 */
namespace LorraRex.ViewModel
{
    public enum CreateStep
    {
        StepOne = 1,
        StepTwo,
    }
}
