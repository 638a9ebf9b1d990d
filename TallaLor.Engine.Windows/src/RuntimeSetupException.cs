/*
 * Exception whose message key is stored both as the base exception message and in MessageKey.
 */
using System;

namespace TallaLor.Engine.Windows;
public sealed class RuntimeSetupException : Exception { public RuntimeSetupException(string key, Exception inner = null) : base(key, inner) { MessageKey = key; } public string MessageKey { get; } }
