/*
 * Lists, adds and deletes collections by name.
 */
namespace TELTATRO.CQRS.Core.ReadModel;

public interface ICollectionRepository
{
    IEnumerable<string> GetCollections();
    void AddCollection(string collectionName);
    void DeleteCollection(string collectionName);
}
