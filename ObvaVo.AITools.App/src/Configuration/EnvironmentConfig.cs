/*
 * Exposes one compile-time constant holding the environment name.
 */
using System;

namespace ObvaVo.AITools.App.Configuration;

public static class EnvironmentConfig
{
    public const string Environment = "Production";
}
