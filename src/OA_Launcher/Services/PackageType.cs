/*
 * Three package forms: a plain binary, a tar archive or a zip archive.
 */
namespace OA_Launcher.Services;

public enum PackageType
{
    Binary,
    TarArchive,
    ZipArchive
}
