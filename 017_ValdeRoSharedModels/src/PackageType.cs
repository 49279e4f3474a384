/*
 * Package kinds exported to TypeScript, numbered by position: Page 0, Component 1, Property 2.
 */
using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models;

[TsEnum]
public enum PackageType
{
    Page,
    Component,
    Property,
}
