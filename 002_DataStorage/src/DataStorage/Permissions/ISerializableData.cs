/*
 * Contract for types that write themselves to a binary stream and read themselves back from it.
 */
using System.IO;

namespace DataStorage.Permissions
{
  public interface ISerializableData
  {
    void serialize(BinaryWriter writer);
    void deserialize(BinaryReader reader);
  }
}
