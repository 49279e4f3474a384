/*
 * Represents expression trees as an F#-style union. The abstract expr holds an integer tag, and 26
 * nested case classes each fix a tag from 0 to 25 in their constructor and carry readonly fields:
 * strings, numbers, lexer positions, child nodes or a list of children. CompareTo orders nodes by
 * tag and hands pairs with the same tag to Tokens.CompareCases, which walks their fields left to
 * right and recurses into children. GetHashCode mixes the tag with the fields, and Equals checks
 * the tag and then the field arrays built by Fields. The tag number links the constructors, IsX
 * properties, both switches and the CompilationMapping indices, so all of them must change
 * together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

/// <summary>
/// Static holder marked as an F# module. It contains the helper that compares two nodes of the same
/// case and the expr union type with its cases, factories and debugger views.
/// </summary>
[CompilationMapping(SourceConstructFlags.Module)]
public static class Tokens
{
    /// <summary>
    /// Compares two nodes that CompareTo has already found to share a tag. It returns a negative,
    /// zero or positive value of any magnitude, because ordinal string differences are passed
    /// through unchanged. Fields are compared in declaration order and the first nonzero result
    /// wins. The Unit argument is never read; CompareTo passes null for it.
    /// </summary>
    internal static int CompareCases(Tokens.expr @this, Tokens.expr obj, Unit unitVar)
    {
        // Both arguments are cast to the case class chosen by this node's tag, so obj must carry
        // the same tag. An obj of a different case makes the second cast throw
        // InvalidCastException, which is why callers go through CompareTo, where the tags are
        // checked first.
        switch (@this.Tag)
        {
            case 0:
            {
                var item = (expr.Item)@this;
                var item2 = (expr.Item)obj;
                
                // The comparer is reset before each field so that field types taking an IComparer
                // receive the F# generic comparer. In this branch only the position comparison at
                // the end uses it.
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                // Names are compared by UTF-16 code unit with no culture rules. For example, "Z"
                // (0x5A) sorts before "a" (0x61), and the raw difference may come back instead of
                // -1 or 1. CompareOrdinal treats a null string as less than any non-null string
                // and two nulls as equal.
                var result = string.CompareOrdinal(item.item1, item2.item1);
                
                // A nonzero result from the names settles the order at once. The lexer position is
                // read only when both names are equal.
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
            
                // With equal names, the lexer positions decide through the position type's own
                // structural CompareTo, which receives the generic comparer. Two Item nodes that
                // are equal in both name and position compare as 0.
                return item1.CompareTo(item4, comp);
            }
            case 1:
            {
                // TargetItem follows the same rule as Item: ordinal name first, then position. An
                // Item and a TargetItem never meet in this branch, because CompareTo has already
                // ranked them by their tags, 0 and 1.
                var item = (expr.TargetItem)@this;
                var item2 = (expr.TargetItem)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                var result = string.CompareOrdinal(item.item1, item2.item1);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
            
                return item1.CompareTo(item4, comp);
            }
            case 2:
            {
                // Val also orders by ordinal name and then by position. For example, Val("a", p)
                // precedes Val("b", q) whatever p and q hold, because the name comparison returns
                // before the positions are read.
                var item = (expr.Val)@this;
                var item2 = (expr.Val)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                var result = string.CompareOrdinal(item.item1, item2.item1);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
            
                return item1.CompareTo(item4, comp);
            }
            case 3:
            {
                var item = (expr.String)@this;
                var item2 = (expr.String)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                // A String node holds a single string, so the ordinal comparison is the whole
                // result. Two String nodes whose strings are both null compare as 0.
                return string.CompareOrdinal(item.item, item2.item);
            }
            case 4:
            {
                var item = (expr.Int)@this;
                var item2 = (expr.Int)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                var item1 = item.item;
                var item4 = item2.item;
            
                // A three-way test is used instead of subtraction, because item1 - item4 would
                // overflow for int.MinValue against 1 and give a positive sign. For example, 7
                // against 3 returns 1, 3 against 7 returns -1, and equal values return 0.
                return (item1 > item4) ? 1 : ((item1 < item4) ? -1 : 0);
            }
            case 5:
            {
                var item = (expr.Float)@this;
                var item2 = (expr.Float)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                double item1 = item.item;
                double item3 = item2.item;
            
                // The ordered tests handle ordinary doubles: 1.5 against 2.0 gives -1, and 2.0
                // against 2.0 gives 0. When either side is NaN, all three tests are false, and
                // only then is the answer handed to the F# generic comparer through
                // GenericComparisonWithComparerIntrinsic.
                return (item1 < item3)
                    ? -1
                    : ((item1 > item3)
                        ? 1
                        : ((item1 == item3) ? 0 : LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, item1, item3)));
            }
            case 6:
            {
                var item = (expr.Boolean)@this;
                var item2 = (expr.Boolean)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                var item1 = item.item;
                var item4 = item2.item;
            
                // Maps false to 0 and true to 1 and subtracts, so false sorts before true. True
                // against false gives 1, false against true gives -1, and equal flags give 0.
                return (item1 ? 1 : 0) - (item4 ? 1 : 0);
            }
            case 7:
            {
                var item = (expr.Paren)@this;
                var item2 = (expr.Paren)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                var item1 = item.item;
                var item4 = item2.item;
                
                // A Paren node compares by its single child. The call resolves to
                // expr.CompareTo(object, IComparer), which ranks the children by tag and re-enters
                // CompareCases when the tags match. The recursion ends at the first difference or
                // at leaf cases such as Int or String.
                return item1.CompareTo(item4, comp);
            }
            case 8:
            {
                var item = (expr.Positive)@this;
                var item2 = (expr.Positive)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                var item1 = item.item;
                var item4 = item2.item;
                
                // Positive uses the same single-child rule. Positive(Int 1) precedes Positive(Int
                // 2), while Positive(Int 9) precedes Positive(Plus ...), because the child tags 4
                // and 11 decide before any content is read.
                return item1.CompareTo(item4, comp);
            }
            case 9:
            {
                var item = (expr.Negative)@this;
                var item2 = (expr.Negative)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                var item1 = item.item;
                var item4 = item2.item;
                
                // Negative compares its one child as Positive does. The recursion goes as deep as
                // the two trees stay identical along the compared path, so very deep trees use
                // stack in proportion to that depth.
                return item1.CompareTo(item4, comp);
            }
            case 10:
            {
                var item = (expr.Not)@this;
                var item2 = (expr.Not)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                var item1 = item.item;
                var item4 = item2.item;
                
                // Not also delegates to its child. A Not node and a Negative node never meet here,
                // since CompareTo has already ordered their tags, 10 and 9.
                return item1.CompareTo(item4, comp);
            }
            case 11:
            {
                var item = (expr.Plus)@this;
                var item2 = (expr.Plus)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                // For the two-child cases the first child is compared first. For example, Plus(Int
                // 1, Int 9) against Plus(Int 2, Int 0) returns -1 from the first children alone,
                // and the second children are never visited.
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
                
                // The second child is compared only when the first children compare equal. For
                // example, Plus(Int 1, Int 2) against Plus(Int 1, Int 5) gets its -1 from here.
                return item1.CompareTo(item4, comp);
            }
            case 12:
            {
                var item = (expr.Minus)@this;
                var item2 = (expr.Minus)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                // Minus repeats the first-then-second order of Plus. The order between a Minus
                // node and a Plus node is fixed by their tags, 12 and 11, before this branch is
                // reached, so Plus sorts first.
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
                
                return item1.CompareTo(item4, comp);
            }
            case 13:
            {
                var item = (expr.Times)@this;
                var item2 = (expr.Times)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                // Times compares its children as trees and does not evaluate them. Times(Int 2,
                // Int 3) and Times(Int 3, Int 2) are therefore different, and the first sorts
                // lower because of its first child.
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
                
                return item1.CompareTo(item4, comp);
            }
            case 14:
            {
                var item = (expr.Divide)@this;
                var item2 = (expr.Divide)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                // Divide follows the same structural rule. A first child of Int 0 is compared like
                // any other integer, since nothing here evaluates the nodes.
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
                
                return item1.CompareTo(item4, comp);
            }
            case 15:
            {
                var item = (expr.Modulo)@this;
                var item2 = (expr.Modulo)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                // Modulo keeps the first-then-second order. A child that is itself a two-child
                // node is compared recursively under the same rule before its sibling is
                // considered.
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
                
                return item1.CompareTo(item4, comp);
            }
            case 16:
            {
                var item = (expr.Equal)@this;
                var item2 = (expr.Equal)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                // Equal compares its children as data through CompareTo. For example, Equal(Int 5,
                // x) against Equal(String "a", y) returns 1 at once, because the first children's
                // tags, 4 and 3, differ and x and y are never read.
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
                
                return item1.CompareTo(item4, comp);
            }
            case 17:
            {
                var item = (expr.NotEqual)@this;
                var item2 = (expr.NotEqual)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                // NotEqual follows the same two-step order. Its ordering against Equal nodes never
                // comes through here, because their tags differ and CompareTo has already decided.
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
                
                return item1.CompareTo(item4, comp);
            }
            case 18:
            {
                var item = (expr.LessThan)@this;
                var item2 = (expr.LessThan)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                // LessThan, LessThanEqual, GreaterThan and GreaterThanEqual below all share this
                // shape. Each pair of nodes that reaches them has the same tag, so only the
                // children matter.
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
                
                return item1.CompareTo(item4, comp);
            }
            case 19:
            {
                var item = (expr.LessThanEqual)@this;
                var item2 = (expr.LessThanEqual)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
                
                return item1.CompareTo(item4, comp);
            }
            case 20:
            {
                var item = (expr.GreaterThan)@this;
                var item2 = (expr.GreaterThan)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
                
                return item1.CompareTo(item4, comp);
            }
            case 21:
            {
                var item = (expr.GreaterThanEqual)@this;
                var item2 = (expr.GreaterThanEqual)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
                
                return item1.CompareTo(item4, comp);
            }
            case 22:
            {
                var item = (expr.And)@this;
                var item2 = (expr.And)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                // And compares its first operand first. With equal first operands the second
                // operand decides, and two identical subtrees give 0.
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
                
                return item1.CompareTo(item4, comp);
            }
            case 23:
            {
                var item = (expr.Or)@this;
                var item2 = (expr.Or)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                // Or uses the same order as And. Their tags, 22 and 23, keep And nodes before Or
                // nodes regardless of their children.
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item2;
                var item4 = item2.item2;
                
                return item1.CompareTo(item4, comp);
            }
            case 24:
            {
                var item = (expr.FuncCall)@this;
                var item2 = (expr.FuncCall)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                // FuncCall orders by three fields in turn: the child node, then the ordinal name
                // string, then the argument list. Each field is consulted only when all earlier
                // fields are equal.
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
                
                int result1;
            
                comp = LanguagePrimitives.GenericComparer;
            
                // The name is compared ordinally. With equal first children, a call named "f"
                // precedes one named "g" whatever their argument lists hold.
                result1 = string.CompareOrdinal(item.item2, item2.item2);
            
                if (result1 < 0)
                {
                    return result1;
                }

                if (result1 > 0)
                {
                    return result1;
                }
            
                comp = LanguagePrimitives.GenericComparer;
            
                var item1 = item.item3;
                var item4 = item2.item3;
            
                // The argument lists are compared through the F# list's own structural CompareTo
                // with the generic comparer. The elements are expr nodes, which are compared
                // through their own comparison methods.
                return item1.CompareTo(item4, comp);
            }
            case 25:
            {
                var item = (expr.PropCall)@this;
                var item2 = (expr.PropCall)obj;
                
                IComparer comp = LanguagePrimitives.GenericComparer;
                
                // PropCall compares the child node first and falls back to the string only on a
                // tie.
                var result = item.item1.CompareTo(item2.item1, comp);
                
                if (result < 0)
                {
                    return result;
                }

                if (result > 0)
                {
                    return result;
                }
                
                comp = LanguagePrimitives.GenericComparer;
                
                // The last field of PropCall is compared ordinally, and the raw code-unit
                // difference is returned rather than a normalized sign.
                return string.CompareOrdinal(item.item2, item2.item2);
            }
            
            // Reached only for a tag outside 0 to 25, which none of the case constructors here
            // set. Such nodes compare as equal.
            default: return 0;
        }
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract partial class expr : IEquatable<Tokens.expr>, IStructuralEquatable, IComparable<Tokens.expr>, IComparable, IStructuralComparable
    {
        /// <summary>
        /// Case with tag 0, holding a string and a lexer Position from FSharp.Text.Lexing. It
        /// orders by ordinal string and then by position, hashes the position before the string,
        /// and compares both fields for equality.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(ItemDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Item : Tokens.expr
        {
            /// <summary>
            /// Both fields are readonly and assigned in the constructor, so a node does not change
            /// after creation. This keeps hash codes and comparison results stable while nodes are
            /// held in sets or used as dictionary keys.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string item1;
            /// <summary>
            /// The position is compared and hashed through its own methods, which take the F#
            /// comparer passed down from expr.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharp.Text.Lexing.Position item2;

            /// <summary>
            /// The tag 0 passed to the base constructor must match case 0 in CompareCases and
            /// GetHashCode, the IsItem test and the Fields branch. If one is renumbered without the
            /// others, the casts in those switches throw. DynamicDependency keeps expr's fields and
            /// properties from being removed by trimming.
            /// </summary>
            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Item(string item1, FSharp.Text.Lexing.Position item2) : base(0)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            /// <summary>
            /// CompilationMapping(Field, 0, 0) marks this property as field 0 of union case 0. F#
            /// reflection reads case fields in that order.
            /// </summary>
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
            public string Item1 => item1;
            /// <summary>
            /// The second field of case 0; its mapping index 1 matches item2's place in the Fields
            /// array and in the comparison order.
            /// </summary>
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
            public FSharp.Text.Lexing.Position Item2 => item2;
        }
        
        /// <summary>
        /// Case with tag 1 and the same field shapes as Item. An Item and a TargetItem with
        /// identical contents still compare unequal, and they are ordered by tag.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(TargetItemDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class TargetItem : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharp.Text.Lexing.Position item2;

            /// <summary>
            /// The constructor is internal, so code outside the assembly creates TargetItem nodes
            /// through NewTargetItem, which returns the base type.
            /// </summary>
            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal TargetItem(string item1, FSharp.Text.Lexing.Position item2) : base(1)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            public string Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
            public FSharp.Text.Lexing.Position Item2 => item2;
        }
        
        /// <summary>
        /// Val, tag 2, again holds a string and a lexer position. In GetHashCode its seed adds 2
        /// &lt;&lt; 6 = 128 to the position hash.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(ValDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Val : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharp.Text.Lexing.Position item2;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Val(string item1, FSharp.Text.Lexing.Position item2) : base(2)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
            public string Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 2, 1)]
            public FSharp.Text.Lexing.Position Item2 => item2;
        }
        
        /// <summary>
        /// String, tag 3, holds a single string that may be null. Inside expr this class name hides
        /// System.String, so the field type is written with the string keyword.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(StringDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class String : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string item;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal String(string item) : base(3)
            {
                // A null string is stored as given. It later hashes as 0 and compares below any
                // non-null string.
                this.item = item;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
            public string Item => item;
        }
        /// <summary>
        /// Int, tag 4, holds one 32-bit integer. Its hash adds the integer directly, so Int 3
        /// hashes to -1640531267, as traced in GetHashCode.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(IntDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Int : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly int item;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Int(int item) : base(4)
            {
                this.item = item;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
            public int Item => item;
        }
        /// <summary>
        /// Float, tag 5, holds one double. NaN gets its own path in comparison, and Equals(expr)
        /// treats a NaN field as equal to itself.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(FloatDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Float : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly double item;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Float(double item) : base(5)
            {
                this.item = item;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 5, 0)]
            public double Item => item;
        }

        /// <summary>
        /// Boolean, tag 6, holds a single bool. Like String, this name hides System.Boolean inside
        /// expr, so the bool keyword is used for the field.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(BooleanDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Boolean : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly bool item;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Boolean(bool item) : base(6)
            {
                this.item = item;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 6, 0)]
            public bool Item => item;
        }
        
        /// <summary>
        /// Paren, tag 7, wraps one child node. Comparison, hashing and equality of a Paren all
        /// recurse into that child.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(ParenDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Paren : Tokens.expr
        {
            /// <summary>
            /// The child is stored as given. Paren(x) and x are different nodes with different
            /// tags, so they never compare as equal.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Paren(Tokens.expr item) : base(7)
            {
                this.item = item;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 7, 0)]
            public Tokens.expr Item => item;
        }
        
        /// <summary>
        /// Positive, tag 8, has the same single-child layout as Paren and differs from it only by
        /// tag.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(PositiveDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Positive : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Positive(Tokens.expr item) : base(8)
            {
                this.item = item;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 8, 0)]
            public Tokens.expr Item => item;
        }
        /// <summary>
        /// Negative, tag 9, also holds a single child.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(NegativeDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Negative : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Negative(Tokens.expr item) : base(9)
            {
                this.item = item;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 9, 0)]
            public Tokens.expr Item => item;
        }
        
        /// <summary>
        /// Not, tag 10, is the last of the single-child cases, which use tags 7 to 10.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(NotDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Not : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Not(Tokens.expr item) : base(10)
            {
                this.item = item;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 10, 0)]
            public Tokens.expr Item => item;
        }
        
        /// <summary>
        /// Plus, tag 11, is the first of the two-child cases, which run from tag 11 to 23. Each
        /// holds item1 and item2 in field order.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(PlusDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Plus : Tokens.expr
        {
            /// <summary>
            /// item1 is compared first but hashed last. item2 is hashed first and reaches the final
            /// value only through the shift terms.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item2;

            /// <summary>
            /// Tag 11 ties this class to case 11 in both CompareCases and GetHashCode, and to
            /// CompilationMapping case index 11.
            /// </summary>
            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Plus(Tokens.expr item1, Tokens.expr item2) : base(11)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 11, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 11, 1)]
            public Tokens.expr Item2 => item2;
        }
        
        /// <summary>
        /// Minus, tag 12, has two children with the same layout and rules as Plus.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(MinusDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Minus : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item2;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Minus(Tokens.expr item1, Tokens.expr item2) : base(12)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 12, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 12, 1)]
            public Tokens.expr Item2 => item2;
        }
        
        /// <summary>
        /// Times, tag 13, has two children; its hash seed adds 13 &lt;&lt; 6 = 832 and 13 &gt;&gt;
        /// 2 = 3.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(TimesDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Times : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item2;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Times(Tokens.expr item1, Tokens.expr item2) : base(13)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 13, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 13, 1)]
            public Tokens.expr Item2 => item2;
        }
        
        /// <summary>
        /// Divide, tag 14, has two children compared first-then-second.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(DivideDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Divide : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item2;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Divide(Tokens.expr item1, Tokens.expr item2) : base(14)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 14, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 14, 1)]
            public Tokens.expr Item2 => item2;
        }
        
        /// <summary>
        /// Modulo, tag 15, has two children.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(ModuloDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Modulo : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item2;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Modulo(Tokens.expr item1, Tokens.expr item2) : base(15)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 15, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 15, 1)]
            public Tokens.expr Item2 => item2;
        }
        
        /// <summary>
        /// Equal, tag 16, holds two child nodes. Equality between Equal nodes is structural, like
        /// any other case.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(EqualDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Equal : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item2;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Equal(Tokens.expr item1, Tokens.expr item2) : base(16)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 16, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 16, 1)]
            public Tokens.expr Item2 => item2;
        }
        /// <summary>
        /// NotEqual, tag 17, has two children.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(NotEqualDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class NotEqual : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item2;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal NotEqual(Tokens.expr item1, Tokens.expr item2) : base(17)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 17, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 17, 1)]
            public Tokens.expr Item2 => item2;
        }
        
        /// <summary>
        /// LessThan, tag 18, has two children.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(LessThanDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class LessThan : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item2;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal LessThan(Tokens.expr item1, Tokens.expr item2) : base(18)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 18, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 18, 1)]
            public Tokens.expr Item2 => item2;
        }
        /// <summary>
        /// LessThanEqual, tag 19, has two children.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(LessThanEqualDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class LessThanEqual : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item2;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal LessThanEqual(Tokens.expr item1, Tokens.expr item2) : base(19)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 19, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 19, 1)]
            public Tokens.expr Item2 => item2;
        }
        
        /// <summary>
        /// GreaterThan, tag 20, has two children.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(GreaterThanDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class GreaterThan : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item2;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal GreaterThan(Tokens.expr item1, Tokens.expr item2) : base(20)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 20, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 20, 1)]
            public Tokens.expr Item2 => item2;
        }
        /// <summary>
        /// GreaterThanEqual, tag 21, has two children.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(GreaterThanEqualDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class GreaterThanEqual : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item2;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal GreaterThanEqual(Tokens.expr item1, Tokens.expr item2) : base(21)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 21, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 21, 1)]
            public Tokens.expr Item2 => item2;
        }
        
        /// <summary>
        /// And, tag 22, has two children.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(AndDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class And : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item2;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal And(Tokens.expr item1, Tokens.expr item2) : base(22)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 22, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 22, 1)]
            public Tokens.expr Item2 => item2;
        }
        /// <summary>
        /// Or, tag 23, is the last of the two-child cases.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(OrDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Or : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item2;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal Or(Tokens.expr item1, Tokens.expr item2) : base(23)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 23, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 23, 1)]
            public Tokens.expr Item2 => item2;
        }
        
        /// <summary>
        /// FuncCall, tag 24, is the only case with three fields: a child node, a string and an F#
        /// list of child nodes.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(FuncCallDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class FuncCall : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string item2;
            /// <summary>
            /// The list may be empty. Two calls with equal first fields and empty lists compare and
            /// test as equal, since the list's own comparison and equality decide.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharpList<Tokens.expr> item3;

            /// <summary>
            /// The three arguments are stored in field order. That order is also the comparison
            /// order and the reverse of the hashing order.
            /// </summary>
            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal FuncCall(Tokens.expr item1, string item2, FSharpList<Tokens.expr> item3) : base(24)
            {
                this.item1 = item1;
                this.item2 = item2;
                this.item3 = item3;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 24, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 24, 1)]
            public string Item2 => item2;
            /// <summary>
            /// Mapping index 2 marks the list as the third field of case 24.
            /// </summary>
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 24, 2)]
            public FSharpList<Tokens.expr> Item3 => item3;
        }
        
        /// <summary>
        /// PropCall, tag 25, has the highest tag, so in CompareTo a PropCall node sorts after a
        /// node of any other case here.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(PropCallDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class PropCall : Tokens.expr
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly Tokens.expr item1;
            /// <summary>
            /// This string field hashes as 0 when null and compares below any non-null string.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string item2;

            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            internal PropCall(Tokens.expr item1, string item2) : base(25)
            {
                this.item1 = item1;
                this.item2 = item2;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 25, 0)]
            public Tokens.expr Item1 => item1;
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 25, 1)]
            public string Item2 => item2;
        }

        /// <summary>
        /// The case number, set once by the constructor. CompareTo orders different cases by
        /// subtracting tags, and every switch in this type dispatches on it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly int _tag;
        
        /// <summary>
        /// The base constructor is internal, so only code in this assembly can derive from expr.
        /// Callers elsewhere can only work with the nested cases.
        /// </summary>
        [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
        [DebuggerNonUserCode]
        internal expr(int _tag)
        {
            this._tag = _tag;
        }
        
        /// <summary>
        /// Factory for case 0. It returns the node typed as expr, so callers distinguish cases
        /// through Tag, IsItem or a type test.
        /// </summary>
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        public static Tokens.expr NewItem(string item1, FSharp.Text.Lexing.Position item2)
        {
            return new Item(item1, item2);
        }
        
        /// <summary>
        /// The IsX properties test Tag rather than the runtime type. They agree with the switches
        /// as long as each constructor passes its own number.
        /// </summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsItem => Tag == 0;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        public static Tokens.expr NewTargetItem(string item1, FSharp.Text.Lexing.Position item2)
        {
            return new TargetItem(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsTargetItem => Tag == 1;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        public static Tokens.expr NewVal(string item1, FSharp.Text.Lexing.Position item2)
        {
            return new Val(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsVal => Tag == 2;
        
        /// <summary>
        /// NewString accepts null, and the resulting node still hashes, compares and tests for
        /// equality without throwing on its own field.
        /// </summary>
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
        public static Tokens.expr NewString(string item)
        {
            return new String(item);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsString => Tag == 3;
        
        /// <summary>
        /// NewInt accepts any int. Ordering uses the three-way test, so int.MinValue and
        /// int.MaxValue compare correctly.
        /// </summary>
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
        public static Tokens.expr NewInt(int item)
        {
            return new Int(item);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsInt => Tag == 4;
        
        /// <summary>
        /// NewFloat accepts any double, including NaN and the infinities; NaN takes the
        /// generic-comparer path in CompareCases.
        /// </summary>
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
        public static Tokens.expr NewFloat(double item)
        {
            return new Float(item);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsFloat => Tag == 5;

        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
        public static Tokens.expr NewBoolean(bool item)
        {
            return new Boolean(item);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsBoolean => Tag == 6;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 7)]
        public static Tokens.expr NewParen(Tokens.expr item)
        {
            return new Paren(item);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsParen => Tag == 7;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 8)]
        public static Tokens.expr NewPositive(Tokens.expr item)
        {
            return new Positive(item);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsPositive => Tag == 8;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 9)]
        public static Tokens.expr NewNegative(Tokens.expr item)
        {
            return new Negative(item);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsNegative => Tag == 9;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 10)]
        public static Tokens.expr NewNot(Tokens.expr item)
        {
            return new Not(item);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsNot => Tag == 10;
        
        /// <summary>
        /// The two-child factories take children in field order: NewPlus(a, b) stores a as item1
        /// and b as item2, and a decides the order first.
        /// </summary>
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 11)]
        public static Tokens.expr NewPlus(Tokens.expr item1, Tokens.expr item2)
        {
            return new Plus(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsPlus => Tag == 11;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 12)]
        public static Tokens.expr NewMinus(Tokens.expr item1, Tokens.expr item2)
        {
            return new Minus(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsMinus => Tag == 12;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 13)]
        public static Tokens.expr NewTimes(Tokens.expr item1, Tokens.expr item2)
        {
            return new Times(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsTimes => Tag == 13;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 14)]
        public static Tokens.expr NewDivide(Tokens.expr item1, Tokens.expr item2)
        {
            return new Divide(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsDivide => Tag == 14;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 15)]
        public static Tokens.expr NewModulo(Tokens.expr item1, Tokens.expr item2)
        {
            return new Modulo(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsModulo => Tag == 15;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 16)]
        public static Tokens.expr NewEqual(Tokens.expr item1, Tokens.expr item2)
        {
            return new Equal(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsEqual => Tag == 16;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 17)]
        public static Tokens.expr NewNotEqual(Tokens.expr item1, Tokens.expr item2)
        {
            return new NotEqual(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsNotEqual => Tag == 17;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 18)]
        public static Tokens.expr NewLessThan(Tokens.expr item1, Tokens.expr item2)
        {
            return new LessThan(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsLessThan => Tag == 18;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 19)]
        public static Tokens.expr NewLessThanEqual(Tokens.expr item1, Tokens.expr item2)
        {
            return new LessThanEqual(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsLessThanEqual => Tag == 19;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 20)]
        public static Tokens.expr NewGreaterThan(Tokens.expr item1, Tokens.expr item2)
        {
            return new GreaterThan(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsGreaterThan => Tag == 20;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 21)]
        public static Tokens.expr NewGreaterThanEqual(Tokens.expr item1, Tokens.expr item2)
        {
            return new GreaterThanEqual(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsGreaterThanEqual => Tag == 21;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 22)]
        public static Tokens.expr NewAnd(Tokens.expr item1, Tokens.expr item2)
        {
            return new And(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsAnd => Tag == 22;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 23)]
        public static Tokens.expr NewOr(Tokens.expr item1, Tokens.expr item2)
        {
            return new Or(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsOr => Tag == 23;
        
        /// <summary>
        /// NewFuncCall stores the list reference it is given.
        /// </summary>
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 24)]
        public static Tokens.expr NewFuncCall(Tokens.expr item1, string item2, FSharpList<Tokens.expr> item3)
        {
            return new FuncCall(item1, item2, item3);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsFuncCall => Tag == 24;
        
        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.UnionCase, 25)]
        public static Tokens.expr NewPropCall(Tokens.expr item1, string item2)
        {
            return new PropCall(item1, item2);
        }
        
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsPropCall => Tag == 25;
        
        /// <summary>
        /// Read by every switch and every IsX property. For the cases here it lies between 0 and
        /// 25.
        /// </summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int Tag => _tag;

        /// <summary>
        /// Target of the DebuggerDisplay attributes, whose "nq" suffix drops quotes around the
        /// result. It formats this node with F# structured printing using the "%+0.8A" format.
        /// </summary>
        [SpecialName]
        [DebuggerNonUserCode]
        internal object __DebugDisplay()
        {
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<Tokens.expr, string>>(new PrintfFormat<FSharpFunc<Tokens.expr, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
        }

        /// <summary>
        /// Produces the text form of the node through F# "%+A" structured formatting, which prints
        /// nested child nodes as part of the result.
        /// </summary>
        public override string ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<Tokens.expr, string>>(new PrintfFormat<FSharpFunc<Tokens.expr, string>, Unit, string, string, Tokens.expr>("%+A")).Invoke(this);
        }

        /// <summary>
        /// Total order over nodes: null first, then by tag, then by fields through CompareCases.
        /// Callers should test only the sign, since magnitudes come from tag differences or ordinal
        /// string differences.
        /// </summary>
        public int CompareTo(Tokens.expr obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    var tag = _tag;
                    var otherTag = obj._tag;
                    
                    // Nodes of different cases never have their fields read. For example, Int (tag
                    // 4) against Plus (tag 11) returns 4 - 11 = -7. Tags lie between 0 and 25, so
                    // the difference cannot overflow.
                    return (tag == otherTag) ? Tokens.CompareCases(this, obj, null) : tag - otherTag;
                }
                
                // A non-null node sorts after null.
                return 1;
            }
            
            return (obj != null) ? -1 : 0;
        }

        /// <summary>
        /// Non-generic entry point. A null argument becomes a null expr and yields 1; any object
        /// that is not an expr makes the cast throw InvalidCastException.
        /// </summary>
        public int CompareTo(object obj)
        {
            return CompareTo((Tokens.expr)obj);
        }

        /// <summary>
        /// CompareCases compares floats through the generic comparer itself, so comp is not needed.
        /// </summary>
        public int CompareTo(object obj, IComparer comp)
        {
            // Child comparisons in CompareCases call this overload, because they pass an
            // IComparer. Recursion into subtrees therefore follows the same null and tag rules as
            // the top-level call.
            return CompareTo((Tokens.expr)obj);
        }
        
        /// <summary>
        /// Structural hash that starts from the tag and folds in each field as num = C + (fieldHash
        /// + (num &lt;&lt; 6) + (num &gt;&gt; 2)), where C is -1640531527. Fields are folded from
        /// last to first. The int additions wrap on overflow unless the project enables checked
        /// arithmetic.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
            {
                var num = 0;
                
                switch (Tag)
                {
                    case 0:
                    {
                        var item = (Item)this;
                        
                        // The seed is the tag, so cases whose fields hash alike still mix in
                        // different values. For Item the seed 0 adds nothing in the first step.
                        num = 0;
                    
                        var num2 = -1640531527;
                        var position = item.item2;
                    
                        // For Item, num starts at 0, so this step gives C + positionHash. That
                        // value then feeds the shift terms of the next step.
                        num = num2 + (position.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item2 = item.item1;
                    
                        int num4;
                    
                        // A null name hashes as 0 instead of throwing. Otherwise the string's own
                        // GetHashCode is used, and the comp parameter plays no part in it.
                        if ((object)item2 == null)
                        {
                            num4 = 0;
                        }
                        else
                        {
                            num4 = item2.GetHashCode();
                        }
                    
                        // Final mix for Item is C + (nameHash + (num << 6) + (num >> 2)), where >>
                        // is an arithmetic shift that keeps num's sign.
                        num = num3 + (num4 + (num << 6) + (num >> 2));
                    
                        return num;
                    }
                    // TargetItem repeats Item's steps with seed 1. In the first step, 1 << 6 = 64
                    // and 1 >> 2 = 0, so 64 is added to the position hash.
                    case 1:
                    {
                        var item = (TargetItem)this;
                        
                        num = 1;
                    
                        var num2 = -1640531527;
                        var position = item.item2;
                    
                        num = num2 + (position.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item2 = item.item1;
                    
                        int num4;
                    
                        if ((object)item2 == null)
                        {
                            num4 = 0;
                        }
                        else
                        {
                            num4 = item2.GetHashCode();
                        }
                    
                        num = num3 + (num4 + (num << 6) + (num >> 2));
                    
                        return num;
                    }
                    // Val uses seed 2: 2 << 6 = 128 and 2 >> 2 = 0, so 128 is added to the
                    // position hash before the name is mixed in.
                    case 2:
                    {
                        var item = (Val)this;
                        
                        num = 2;
                    
                        var num2 = -1640531527;
                        var position = item.item2;
                    
                        num = num2 + (position.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item2 = item.item1;
                    
                        int num4;
                    
                        if ((object)item2 == null)
                        {
                            num4 = 0;
                        }
                        else
                        {
                            num4 = item2.GetHashCode();
                        }
                    
                        num = num3 + (num4 + (num << 6) + (num >> 2));
                    
                        return num;
                    }
                    case 3:
                    {
                        var item = (String)this;
                        
                        num = 3;
                    
                        var num2 = -1640531527;
                        var item2 = item.item;
                    
                        int num3;
                    
                        if ((object)item2 == null)
                        {
                            num3 = 0;
                        }
                        else
                        {
                            num3 = item2.GetHashCode();
                        }
                    
                        // String uses seed 3, which gives 3 << 6 = 192 and 3 >> 2 = 0. A null
                        // string therefore yields -1640531527 + 192 = -1640531335.
                        return num2 + (num3 + (num << 6) + (num >> 2));
                    }
                    case 4:
                    {
                        var item = (Int)this;
                        
                        num = 4;
                    
                        // The Int hash is the value itself mixed with seed 4: 4 << 6 = 256 and 4
                        // >> 2 = 1. So Int 3 gives -1640531527 + 3 + 257 = -1640531267.
                        return -1640531527 + (item.item + (num << 6) + (num >> 2));
                    }
                    case 5:
                    {
                        var item = (Float)this;
                        
                        num = 5;
                    
                        // Float hashes the double through the F# intrinsic with comp, then adds 5
                        // << 6 = 320 and 5 >> 2 = 1, a total of 321.
                        return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, item.item) + (num << 6) + (num >> 2));
                    }
                    case 6:
                    {
                        var item = (Boolean)this;
                        
                        num = 6;
            
                        var num2 = -1640531527;
                        var item2 = item.item;
                    
                        // Boolean uses seed 6, which gives 384 + 1 = 385. So false hashes to
                        // -1640531142 and true to -1640531141.
                        return num2 + ((item2 ? 1 : 0) + (num << 6) + (num >> 2));
                    }
                    case 7:
                    {
                        var item = (Paren)this;
                        
                        num = 7;
                    
                        var num2 = -1640531527;
                        var item2 = item.item;
                    
                        // Paren hashes its child recursively with the same comparer, and seed 7
                        // adds 448 + 1 = 449. The cost grows linearly with the size of the
                        // subtree.
                        return num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 8:
                    {
                        var item = (Positive)this;
                        
                        num = 8;
                    
                        var num2 = -1640531527;
                        var item2 = item.item;
                    
                        return num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 9:
                    {
                        var item = (Negative)this;
                        
                        num = 9;
                    
                        var num2 = -1640531527;
                        var item2 = item.item;
                    
                        return num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 10:
                    {
                        var item = (Not)this;
                        
                        num = 10;
                    
                        var num2 = -1640531527;
                        var item2 = item.item;
                    
                        return num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    // Plus hashes item2 first and item1 second. With seed 11 the shifts add 704 +
                    // 2 = 706, so num = C + (hash(item2) + 706), and that num is then shifted into
                    // the item1 step. Swapping the children therefore usually changes the hash.
                    case 11:
                    {
                        var item = (Plus)this;
                        
                        num = 11;
                    
                        var num2 = -1640531527;
                        var item2 = item.item2;
                    
                        num = num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item1 = item.item1;
                    
                        // item1 enters last, so its hash is added without any shift. item2's
                        // influence arrives through num << 6 and num >> 2.
                        return num3 + (item1.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 12:
                    {
                        var item = (Minus)this;
                        
                        num = 12;
                    
                        var num2 = -1640531527;
                        var item2 = item.item2;
                    
                        num = num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item1 = item.item1;
                    
                        return num3 + (item1.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 13:
                    {
                        var item = (Times)this;
                        
                        num = 13;
                    
                        var num2 = -1640531527;
                        var item2 = item.item2;
                    
                        num = num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item1 = item.item1;
                    
                        return num3 + (item1.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 14:
                    {
                        var item = (Divide)this;
                        
                        num = 14;
                    
                        var num2 = -1640531527;
                        var item2 = item.item2;
                    
                        num = num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item1 = item.item1;
                    
                        return num3 + (item1.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 15:
                    {
                        var item = (Modulo)this;
                        
                        num = 15;
                    
                        var num2 = -1640531527;
                        var item2 = item.item2;
                    
                        num = num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item1 = item.item1;
                    
                        return num3 + (item1.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 16:
                    {
                        var item = (Equal)this;
                        
                        num = 16;
                    
                        var num2 = -1640531527;
                        var item2 = item.item2;
                    
                        num = num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item1 = item.item1;
                    
                        return num3 + (item1.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 17:
                    {
                        var item = (NotEqual)this;
                        
                        num = 17;
                    
                        var num2 = -1640531527;
                        var item2 = item.item2;
                    
                        num = num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item1 = item.item1;
                    
                        return num3 + (item1.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 18:
                    {
                        var item = (LessThan)this;
                        
                        num = 18;
                    
                        var num2 = -1640531527;
                        var item2 = item.item2;
                    
                        num = num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item1 = item.item1;
                    
                        return num3 + (item1.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 19:
                    {
                        var item = (LessThanEqual)this;
                        
                        num = 19;
                    
                        var num2 = -1640531527;
                        var item2 = item.item2;
                    
                        num = num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item1 = item.item1;
                    
                        return num3 + (item1.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 20:
                    {
                        var item = (GreaterThan)this;
                        
                        num = 20;
                    
                        var num2 = -1640531527;
                        var item2 = item.item2;
                    
                        num = num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item1 = item.item1;
                    
                        return num3 + (item1.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 21:
                    {
                        var item = (GreaterThanEqual)this;
                        
                        num = 21;
                    
                        var num2 = -1640531527;
                        var item2 = item.item2;
                    
                        num = num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item1 = item.item1;
                    
                        return num3 + (item1.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 22:
                    {
                        var item = (And)this;
                        
                        num = 22;
                    
                        var num2 = -1640531527;
                        var item2 = item.item2;
                    
                        num = num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item1 = item.item1;
                    
                        return num3 + (item1.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 23:
                    {
                        var item = (Or)this;
                        
                        num = 23;
                    
                        var num2 = -1640531527;
                        var item2 = item.item2;
                    
                        num = num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item1 = item.item1;
                    
                        return num3 + (item1.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 24:
                    {
                        var item = (FuncCall)this;
                        
                        num = 24;
                    
                        var num2 = -1640531527;
                        // FuncCall folds the list first, then the name, then the child node, the
                        // reverse of field order. Seed 24 adds 1536 + 6 = 1542 in the first step.
                        var item2 = item.item3;
                    
                        num = num2 + (item2.GetHashCode(comp) + (num << 6) + (num >> 2));
                    
                        var num3 = -1640531527;
                        var item1 = item.item2;
                    
                        int num4;
                    
                        // A null name contributes 0, as in the other string cases.
                        if ((object)item1 == null)
                        {
                            num4 = 0;
                        }
                        else
                        {
                            num4 = item1.GetHashCode();
                        }
                    
                        num = num3 + (num4 + (num << 6) + (num >> 2));
                    
                        var num5 = -1640531527;
                        var item3 = item.item1;
                    
                        // The child node is folded last through its own GetHashCode(comp), which
                        // recurses through the same switch.
                        return num5 + (item3.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    case 25:
                    {
                        var item = (PropCall)this;
                        
                        num = 25;
                    
                        var num2 = -1640531527;
                        var item2 = item.item2;
                    
                        int num3;
                    
                        if ((object)item2 == null)
                        {
                            num3 = 0;
                        }
                        else
                        {
                            num3 = item2.GetHashCode();
                        }
                    
                        // PropCall uses seed 25, which adds 1600 + 6 = 1606 to the name hash
                        // before the child node is mixed in.
                        num = num2 + (num3 + (num << 6) + (num >> 2));
                    
                        var num4 = -1640531527;
                        var item1 = item.item1;
                    
                        return num4 + (item1.GetHashCode(comp) + (num << 6) + (num >> 2));
                    }
                    // A tag outside 0 to 25 hashes as 0.
                    default: return 0;
                }
            }
            
            return 0;
        }

        /// <summary>
        /// Used by .NET collections. It passes the F# generic equality comparer to the structural
        /// hash above, so each nested field is hashed through that one comparer.
        /// </summary>
        public sealed override int GetHashCode()
        {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }
        
        /// <summary>
        /// Equality entry point for a supplied comparer. A null or non-expr obj is unequal; an expr
        /// goes to the typed overload.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            Tokens.expr self = this;
            
            return (obj is Tokens.expr other) ? self.Equals(other, comp) : false;
        }

        /// <summary>
        /// Override of Object.Equals. A null or non-expr argument returns false; an expr goes to
        /// Equals(expr), which supplies the ER comparer.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            return (obj is Tokens.expr other) ? Equals(other) : false;
        }

        /// <summary>
        /// Same case and equal fields, each compared through comp; child nodes, positions and
        /// argument lists come back through their own Equals(object, comp).
        /// </summary>
        public bool Equals(Tokens.expr obj, IEqualityComparer comp)
        {
            // Different tags end the test before Fields is called. This guarantees that both
            // arrays in the loop below have the same length.
            if (obj == null || _tag != obj._tag)
            {
                return false;
            }

            // Fields boxes every field value into a fresh array for each node, so each equality
            // check allocates two arrays per pair of nodes visited.
            object[] fields = Fields(), others = obj.Fields();

            for (var i = 0; i < fields.Length; i++)
            {
                // Boxed ints, doubles and bools are matched by value, and strings by content. The
                // first unequal pair stops the loop, so later fields, including large subtrees,
                // are never visited.
                if (!comp.Equals(fields[i], others[i]))
                {
                    return false;
                }
            }

            // All fields matched. A tag without fields would yield empty arrays and make this true
            // at once.
            return true;
        }

        /// <summary>
        /// Structural equality in which a NaN float equals itself, as F# gives Equals.
        /// </summary>
        public bool Equals(Tokens.expr obj)
        {
            // Backs IEquatable<expr> and the Object.Equals override above.
            return Equals(obj, LanguagePrimitives.GenericEqualityERComparer);
        }

        /// <summary>
        /// Boxes a node's fields in declaration order, the same order CompareCases walks. The
        /// pattern tests the runtime class, and a class matching no case yields an empty array. A
        /// new field or case must be added here too, or Equals will not look at it.
        /// </summary>
        private object[] Fields() => this switch
        {
            Item x => new object[] { x.item1, x.item2 },
            TargetItem x => new object[] { x.item1, x.item2 },
            Val x => new object[] { x.item1, x.item2 },
            String x => new object[] { x.item },
            Int x => new object[] { x.item },
            Float x => new object[] { x.item },
            Boolean x => new object[] { x.item },
            Paren x => new object[] { x.item },
            Positive x => new object[] { x.item },
            Negative x => new object[] { x.item },
            Not x => new object[] { x.item },
            Plus x => new object[] { x.item1, x.item2 },
            Minus x => new object[] { x.item1, x.item2 },
            Times x => new object[] { x.item1, x.item2 },
            Divide x => new object[] { x.item1, x.item2 },
            Modulo x => new object[] { x.item1, x.item2 },
            Equal x => new object[] { x.item1, x.item2 },
            NotEqual x => new object[] { x.item1, x.item2 },
            LessThan x => new object[] { x.item1, x.item2 },
            LessThanEqual x => new object[] { x.item1, x.item2 },
            GreaterThan x => new object[] { x.item1, x.item2 },
            GreaterThanEqual x => new object[] { x.item1, x.item2 },
            And x => new object[] { x.item1, x.item2 },
            Or x => new object[] { x.item1, x.item2 },
            FuncCall x => new object[] { x.item1, x.item2, x.item3 },
            PropCall x => new object[] { x.item1, x.item2 },
            _ => new object[0],
        };

        /// <summary>
        /// Debugger proxy for Item, named by the DebuggerTypeProxy attribute on the case class. The
        /// debugger shows these properties in place of the hidden fields.
        /// </summary>
        [SpecialName]
        internal class ItemDebugView
        {
            /// <summary>
            /// The wrapped node, hidden itself so that the debugger lists only Item1 and Item2.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Item _obj;

            /// <summary>
            /// Called by the debugger when it builds the view. DynamicDependency keeps expr's
            /// fields and properties reachable after trimming.
            /// </summary>
            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public ItemDebugView(Item obj)
            {
                _obj = obj;
            }
            
            /// <summary>
            /// Carries the same CompilationMapping (Field, 0, 0) as Item.Item1, so the view and the
            /// case agree on field order.
            /// </summary>
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
            public string Item1 => _obj.item1;

            /// <summary>
            /// Shows the lexer position of case 0 with mapping index 1.
            /// </summary>
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
            public FSharp.Text.Lexing.Position Item2 => _obj.item2;
        }
        
        /// <summary>
        /// View for TargetItem, with the same shape as ItemDebugView and mapping case 1.
        /// </summary>
        [SpecialName]
        internal class TargetItemDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal TargetItem _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public TargetItemDebugView(TargetItem obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            public string Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
            public FSharp.Text.Lexing.Position Item2 => _obj.item2;
        }
        
        [SpecialName]
        internal class ValDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Val _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public ValDebugView(Val obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
            public string Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 2, 1)]
            public FSharp.Text.Lexing.Position Item2 => _obj.item2;
        }
        
        /// <summary>
        /// View for the String case. Here String is the nested case class, not System.String, and
        /// the single string may show as null.
        /// </summary>
        [SpecialName]
        internal class StringDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal String _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public StringDebugView(String obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
            public string Item => _obj.item;
        }
        
        /// <summary>
        /// View for Int, exposing the stored integer.
        /// </summary>
        [SpecialName]
        internal class IntDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Int _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public IntDebugView(Int obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
            public int Item => _obj.item;
        }
        
        /// <summary>
        /// View for Float. A NaN field is shown as the double value it holds.
        /// </summary>
        [SpecialName]
        internal class FloatDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Float _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public FloatDebugView(Float obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 5, 0)]
            public double Item => _obj.item;
        }
        
        /// <summary>
        /// View for Boolean; as with String, the name refers to the case class inside expr.
        /// </summary>
        [SpecialName]
        internal class BooleanDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Boolean _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public BooleanDebugView(Boolean obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 6, 0)]
            public bool Item => _obj.item;
        }
        
        /// <summary>
        /// View for Paren. It exposes the child node, which the debugger expands with that child's
        /// own view in turn.
        /// </summary>
        [SpecialName]
        internal class ParenDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Paren _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public ParenDebugView(Paren obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 7, 0)]
            public Tokens.expr Item => _obj.item;
        }
        
        [SpecialName]
        internal class PositiveDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Positive _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public PositiveDebugView(Positive obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 8, 0)]
            public Tokens.expr Item => _obj.item;
        }
        
        [SpecialName]
        internal class NegativeDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Negative _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public NegativeDebugView(Negative obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 9, 0)]
            public Tokens.expr Item => _obj.item;
        }
        
        [SpecialName]
        internal class NotDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Not _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public NotDebugView(Not obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 10, 0)]
            public Tokens.expr Item => _obj.item;
        }
        
        /// <summary>
        /// View for Plus, exposing both children in field order with mapping case 11.
        /// </summary>
        [SpecialName]
        internal class PlusDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Plus _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public PlusDebugView(Plus obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 11, 0)]
            public Tokens.expr Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 11, 1)]
            public Tokens.expr Item2 => _obj.item2;
        }
        
        [SpecialName]
        internal class MinusDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Minus _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public MinusDebugView(Minus obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 12, 0)]
            public Tokens.expr Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 12, 1)]
            public Tokens.expr Item2 => _obj.item2;
        }
        
        [SpecialName]
        internal class TimesDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Times _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public TimesDebugView(Times obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 13, 0)]
            public Tokens.expr Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 13, 1)]
            public Tokens.expr Item2 => _obj.item2;
        }
    
        [SpecialName]
        internal class DivideDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Divide _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public DivideDebugView(Divide obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 14, 0)]
            public Tokens.expr Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 14, 1)]
            public Tokens.expr Item2 => _obj.item2;
        }
        
        [SpecialName]
        internal class ModuloDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Modulo _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public ModuloDebugView(Modulo obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 15, 0)]
            public Tokens.expr Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 15, 1)]
            public Tokens.expr Item2 => _obj.item2;
        }
        
        [SpecialName]
        internal class EqualDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Equal _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public EqualDebugView(Equal obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 16, 0)]
            public Tokens.expr Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 16, 1)]
            public Tokens.expr Item2 => _obj.item2;
        }
        
        [SpecialName]
        internal class NotEqualDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal NotEqual _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public NotEqualDebugView(NotEqual obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 17, 0)]
            public Tokens.expr Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 17, 1)]
            public Tokens.expr Item2 => _obj.item2;
        }
        
        [SpecialName]
        internal class LessThanDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal LessThan _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public LessThanDebugView(LessThan obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 18, 0)]
            public Tokens.expr Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 18, 1)]
            public Tokens.expr Item2 => _obj.item2;
        }
        
        [SpecialName]
        internal class LessThanEqualDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal LessThanEqual _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public LessThanEqualDebugView(LessThanEqual obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 19, 0)]
            public Tokens.expr Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 19, 1)]
            public Tokens.expr Item2 => _obj.item2;
        }
        
        [SpecialName]
        internal class GreaterThanDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal GreaterThan _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public GreaterThanDebugView(GreaterThan obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 20, 0)]
            public Tokens.expr Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 20, 1)]
            public Tokens.expr Item2 => _obj.item2;
        }
        
        [SpecialName]
        internal class GreaterThanEqualDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal GreaterThanEqual _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public GreaterThanEqualDebugView(GreaterThanEqual obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 21, 0)]
            public Tokens.expr Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 21, 1)]
            public Tokens.expr Item2 => _obj.item2;
        }
        
        [SpecialName]
        internal class AndDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal And _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public AndDebugView(And obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 22, 0)]
            public Tokens.expr Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 22, 1)]
            public Tokens.expr Item2 => _obj.item2;
        }
        
        [SpecialName]
        internal class OrDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Or _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public OrDebugView(Or obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 23, 0)]
            public Tokens.expr Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 23, 1)]
            public Tokens.expr Item2 => _obj.item2;
        }

        /// <summary>
        /// View for FuncCall, exposing all three fields, including the argument list.
        /// </summary>
        [SpecialName]
        internal class FuncCallDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal FuncCall _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public FuncCallDebugView(FuncCall obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 24, 0)]
            public Tokens.expr Item1 => _obj.item1;

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 24, 1)]
            public string Item2 => _obj.item2;

            /// <summary>
            /// Mapping index 2 matches the list's place as the third field of case 24.
            /// </summary>
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 24, 2)]
            public FSharpList<Tokens.expr> Item3 => _obj.item3;
        }
        
        /// <summary>
        /// View for PropCall, the last of the 26 views, with mapping case 25.
        /// </summary>
        [SpecialName]
        internal class PropCallDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal PropCall _obj;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Tokens.expr))]
            [DebuggerNonUserCode]
            public PropCallDebugView(PropCall obj)
            {
                _obj = obj;
            }
            
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 25, 0)]
            public Tokens.expr Item1 => _obj.item1;

            /// <summary>
            /// Shows the string field of PropCall with mapping index 1.
            /// </summary>
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 25, 1)]
            public string Item2 => _obj.item2;
        }
    }
}
