using System;
using System.IO;
using CysaNex.Provider;
using Xunit;

namespace CysaNex.Provider.Tests;

/// <summary>Tests that touch AppConfig's data folder run one after another, each from an empty one.</summary>
[CollectionDefinition(Name)]
public sealed class DataFolder
{
    public const string Name = "DataFolder";

    public static readonly string LegacyDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviVo");

    public static void Reset()
    {
        foreach (var dir in new[] { AppConfig.DataDir, LegacyDir })
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
        }
    }
}
