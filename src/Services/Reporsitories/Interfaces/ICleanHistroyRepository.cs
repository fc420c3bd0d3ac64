/*
 * Records a cleaned item; the bootstrapper binds it to CleanHistroyRepository.
 */
using Services.Models;

namespace Services.Reporsitories.Interfaces
{
    public interface ICleanHistroyRepository
    {
        void AddCleanHistory(FileErrorItem item);
    }
}
