/*
 * Serializable stage that adds no members of its own beyond MtmStageMachine.
 */
namespace RALMEFEN.Test.Creation
{
    [System.Serializable]
    public class MtmStageMachineJogEnabled : MtmStageMachine
    {
        public MtmStageMachineJogEnabled()
        {

        }
    }
}
