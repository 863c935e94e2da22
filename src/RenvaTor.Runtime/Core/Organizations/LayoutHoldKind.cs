/*
 * Names the kinds of layout hold; Operator is the default zero value.
 */
namespace RenvaTor.Runtime.Core.Organizations;

// Reasons: CONFIG-CC-SHADOW-PROTECTION.
internal enum LayoutHoldKind
{
    Operator,
    End,
    Authority,
    Phone,
    Service,
}
