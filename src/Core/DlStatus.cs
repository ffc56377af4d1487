/*
 * Declares the five status values: queued, running, paused, done and error.
 */
namespace MelbeLix.Core;

public enum DlStatus { Queued, Running, Paused, Done, Error }
