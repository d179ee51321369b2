/*
 * Contract for a single asynchronous update configuration step that takes no arguments.
 */
namespace Foundation.Update
{
    using System.Threading.Tasks;

    public interface IUpdateConfigurator
    {
        Task Configure();
    }
}
