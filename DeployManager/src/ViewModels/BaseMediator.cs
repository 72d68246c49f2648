/*
 * Declares a public class whose only member is an empty parameterless constructor.
 */
namespace DeployManager.ViewModels
{
    public class BaseMediator
    {
        public BaseMediator()
        {

        }
    }
}
