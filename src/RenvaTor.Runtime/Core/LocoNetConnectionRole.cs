/*
 * Two roles, where an unset field defaults to CommandStation, value 0.
 */
namespace RenvaTor.Runtime.Core;

public enum LocoNetConnectionRole
{
    CommandStation,
    FeedbackOnly,
}
