/*
 * The kinds of backing store the configuration can select.
 */
namespace ValdeRo.Config;

public enum StorageType {
    FileSystem,
    S3,
    Database,
    InMemory
}
