/*
 * Extension methods that navigate a GridLayoutGroup and a ScrollRect through their active
 * children. GetChildPosition and GetChildAtPosition rebuild row and column coordinates by walking
 * the grid's children in order. They count along the start axis and wrap at the constraint count,
 * or, for a Flexible grid, detect a wrap from the children's local positions. The four Select
 * methods find the target's coordinates, then step one cell at a time until they reach an
 * interactable Selectable, which they select and return. EnsureItemVisible shifts a ScrollRect's
 * normalized positions to bring an item inside the viewport, and PreviousItem and NextItem find
 * neighbouring active siblings in its content.
 */
using UnityEngine;
using UnityEngine.UI;
using QuataNia.Core.UI.LayoutExtensions;

namespace QuataNia.Core.UI.LayoutExtensions
{
    public static class ExtensionMethods
    {
        // Locates the current row/col coordinates of the child, in the grid. Returns false if not found.
        public static bool GetChildPosition(this GridLayoutGroup grid, GameObject target, out int gridRow, out int gridCol, out int gridChildIndex)
        {
            gridRow = 0;
            gridCol = 0;
            
            // The first active child has no predecessor to compare positions with, so the Flexible
            // break test is skipped for it.
            bool bIsFirstItem = true;

            float prevX = 0;                    // The previous X position relative to the grid
            float prevY = 0;                    // The previous Y position relative to the grid

            gridChildIndex = 0;

            while (gridChildIndex < grid.transform.childCount)
            {
                Transform child = grid.transform.GetChild(gridChildIndex);
                if (child.gameObject.activeSelf)
                {
                    // check if the current child is on the same row or in a new row, if either the constraint
                    // has not been met or if the constraint is not specified by a fixed number of columns or rows

                    // check if not the first item
                    if (!bIsFirstItem)
                    {
                        // if the grid layout has no constraint on the number of rows or columns,
                        // then if the grid is filling the rows first we need to check x axis only
                        if (grid.constraint == GridLayoutGroup.Constraint.Flexible)
                        {
                            if (grid.startAxis == GridLayoutGroup.Axis.Horizontal)
                            {
                                // Example: the previous child sits at x 220 and this one at x 20;
                                // the difference of 200 exceeds float.Epsilon, so this child opens
                                // row + 1 at column 0.
                                if ((prevX - child.localPosition.x) > float.Epsilon)
                                {
                                    gridCol = 0;
                                    gridRow++;
                                }
                            }
                            else
                            {
                                // or if the grid is filling the columns first, then we need to check the
                                // y axis only
                                if ((child.localPosition.y - prevY) > float.Epsilon)
                                {
                                    gridRow = 0;
                                    gridCol++;
                                }
                            }
                        }
                    }
                    else
                    {
                        bIsFirstItem = false;
                    }

                    // The match is tested after the break test but before advancing, so the
                    // coordinates returned describe this child's own cell.
                    if (child.gameObject == target)
                    {
                        // found it
                        return true;
                    }

                    // else go to the next child and continue building the row/col coordinates
                    if (grid.startAxis == GridLayoutGroup.Axis.Horizontal)
                    {
                        // the grid is filling the rows first
                        gridCol += 1;
                    }
                    else
                    {
                        gridRow += 1;
                    }
                
                    if (grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount)
                    {
                        if (gridCol >= grid.constraintCount)
                        {
                            // totally filled the row with the constraint number of columns, go to the next row
                            gridRow += 1;
                            gridCol -= grid.constraintCount;
                        }
                    }
                    else if (grid.constraint == GridLayoutGroup.Constraint.FixedRowCount)
                    {
                        if (gridRow >= grid.constraintCount)
                        {
                            // totally filled the column with the constraint number of rows, go to the next col
                            gridCol += 1;
                            gridRow -= grid.constraintCount;
                        }
                    }
                    else
                    {
                        // Only the Flexible layout needs the previous child's position for its
                        // next break test; the fixed counts wrap by counting alone.
                        prevX = child.localPosition.x;
                        prevY = child.localPosition.y;
                    }
                }
                // Incremented for inactive children too, so the index reported on success is a
                // valid GetChild index.
                ++gridChildIndex;
            }

            // When the target is not an active child, gridChildIndex ends at childCount, and the
            // row and column hold the cell after the last active child.
            return false;
        }


        // Locates the child at a grid coordinate, if it exists. Returns null under other conditions.
        public static GameObject GetChildAtPosition(this GridLayoutGroup grid, int targetRow, int targetCol)
        {
            // If a target row or col is specified, we need to validate that fact before calling GetChildPosition
            if (targetRow < 0 || targetCol < 0)
            {
                return null;
            }

            // Validate against row or constraint counts
            if (grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount && targetCol >= grid.constraintCount)
            {
                return null;
            }

            if (grid.constraint == GridLayoutGroup.Constraint.FixedRowCount && targetRow >= grid.constraintCount)
            {
                return null;
            }

            // The walk below repeats GetChildPosition's coordinate tracking, but compares each
            // child's cell with the target instead of comparing identity.
            int gridRow = 0;
            int gridCol = 0;

            bool bIsFirstItem = true;
            float prevX = 0;
            float prevY = 0;

            // build the row/col coordinates of each child until the current position is reached
            for (int i = 0; i < grid.transform.childCount; ++i)
            {
                Transform child = grid.transform.GetChild(i);
                if (child.gameObject.activeSelf)
                {
                    // check if the current child is on the same row or in a new row, if either the constraint
                    // has not been met or if the constraint is not specified by a fixed number of columns or rows
                    
                    // check if not the first item
                    if (!bIsFirstItem)
                    {
                        // if the grid layout has no constraint on the number of rows or columns,
                        // then if the grid is filling the rows first we need to check x axis only
                        if (grid.constraint == GridLayoutGroup.Constraint.Flexible)
                        {
                            if (grid.startAxis == GridLayoutGroup.Axis.Horizontal)
                            {
                                if ((prevX - child.localPosition.x) > float.Epsilon)
                                {
                                    gridCol = 0;
                                    ++gridRow;
                                }
                            }
                            else
                            {
                                // or if the grid is filling the columns first, then we need to check the
                                // y axis only
                                if ((child.localPosition.y) > prevY)
                                {
                                    gridRow = 0;
                                    ++gridCol;
                                }
                            }
                        }
                    }
                    else
                    {
                        bIsFirstItem = false;
                    }

                    if (gridRow == targetRow && gridCol == targetCol)
                    {
                        // found it
                        return child.gameObject;
                    }

                    // else go to the next child and continue building the row/col coordinates
                    if (grid.startAxis == GridLayoutGroup.Axis.Horizontal)
                    {
                        // the grid is filling the rows first
                        ++gridCol;
                    }
                    else
                    {
                        ++gridRow;
                    }

                    if (grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount)
                    {
                        if (gridCol >= grid.constraintCount)
                        {
                            // totally filled the row with the constraint number of columns, go to the next row
                            ++gridRow;
                            gridCol -= grid.constraintCount;
                        }
                    }
                    else if (grid.constraint == GridLayoutGroup.Constraint.FixedRowCount)
                    {
                        if (gridRow >= grid.constraintCount)
                        {
                            // totally filled the column with the constraint number of rows, go to the next col
                            ++gridCol;
                            gridRow -= grid.constraintCount;
                        }
                    }
                    else
                    {
                        prevX = child.localPosition.x;
                        prevY = child.localPosition.y;
                    }

                    // starting at grid[0][0] we have moved past the target coordinates without finding a child,
                    // therefore the child specified by the given grid coordinates does not exist.
                    if ( (gridRow > targetRow) && (gridCol > targetCol) )
                    {
                        return null;
                    }
                }
            }

            // the grid is empty (no children) or we have looped through every child and not found it, so it does not exist
            return null;
        }


        // Returns the object to the left of the target with respect to the grid. Returns null if none is found.
        public static GameObject SelectLeft(this GridLayoutGroup grid, GameObject target)
        {
            // dummy receives the child index, which this method does not use.
            int targetRow, targetCol, dummy;
            if (grid.GetChildPosition(target, out targetRow, out targetCol, out dummy))
            {
                // Column 0 has nothing to its left, so the scan is skipped there.
                if (targetCol > 0)
                {
                    GameObject left;
                    // Each step asks for the next cell over, skips children whose Selectable is
                    // not interactable, and stops at the first empty cell. Every step rescans the
                    // grid from its first child, and each child reached is expected to carry a
                    // Selectable component.
                    do
                    {
                        --targetCol;
                        left = grid.GetChildAtPosition(targetRow, targetCol);

                        if (left != null && left.GetComponent<Selectable>().interactable)
                        {
                            // Select moves the EventSystem selection, so the method both changes
                            // focus and returns the newly selected object.
                            left.GetComponent<Selectable>().Select();
                            return left;
                        }
                    } while (left != null);
                }
            }
            
            return null;
        }

        // Returns the object to the right of the target with respect to the grid. Returns null if none is found.
        public static GameObject SelectRight(this GridLayoutGroup grid, GameObject target)
        {
            int targetRow, targetCol, dummy;
            if (grid.GetChildPosition(target, out targetRow, out targetCol, out dummy))
            {
                GameObject right;
                // There is no upper bound here: the loop ends when GetChildAtPosition returns
                // null, either past a fixed column count or after the last child.
                do
                {
                    ++targetCol;
                    right = grid.GetChildAtPosition(targetRow, targetCol);

                    if (right != null && right.GetComponent<Selectable>().interactable)
                    {
                        right.GetComponent<Selectable>().Select();
                        return right;
                    }
                } while (right != null);
            }

            return null;
        }

        // Returns the object above the target with respect to the grid. Returns null if none is found.
        public static GameObject SelectAbove(this GridLayoutGroup grid, GameObject target)
        {
            int targetRow, targetCol, gridChildIndex;
            if (grid.GetChildPosition(target, out targetRow, out targetCol, out gridChildIndex))
            {
                GameObject above;
                do
                {
                    // Stepping to row -1 makes GetChildAtPosition return null, which ends the loop
                    // at the top edge.
                    --targetRow;
                    above = grid.GetChildAtPosition(targetRow, targetCol);

                    if (above != null && above.GetComponent<Selectable>().interactable)
                    {
                        above.GetComponent<Selectable>().Select();
                        return above;
                    }
                } while (above != null);
            }

            return null;
        }

        // Returns the object below the target with respect to the grid. Returns null if none is found.
        public static GameObject SelectBelow(this GridLayoutGroup grid, GameObject target)
        {
            int targetRow, targetCol, gridChildIndex;
            if (grid.GetChildPosition(target, out targetRow, out targetCol, out gridChildIndex))
            {
                GameObject below;
                do
                {
                    // Walks down one row per step, skipping non-interactable items, until a cell
                    // comes back empty.
                    ++targetRow;
                    below = grid.GetChildAtPosition(targetRow, targetCol);

                    if (below != null && below.GetComponent<Selectable>().interactable)
                    {
                        below.GetComponent<Selectable>().Select();
                        return below;
                    }
                } while (below != null);
            }

            return null;
        }

        
        // Scrolls a scroll rect programmatically to bring the given item into view
        public static void EnsureItemVisible(this ScrollRect scroller, GameObject item)
        {
            // Determine relevant bounds of the item in question
            RectTransform rt = item.transform as RectTransform;

            // Determine spacing of items in the scroll rect, in the direction of the movement of the scroller
            float childSpacingX = 0;
            float childSpacingY = 0;

            // HorizontalOrVerticalLayoutGroup is the shared base type, so one variable can hold
            // either group. A HorizontalLayoutGroup's spacing pads the X bounds, and a
            // VerticalLayoutGroup's spacing pads the Y bounds.
            HorizontalOrVerticalLayoutGroup hVLayoutGroup = scroller.content.GetComponent<HorizontalLayoutGroup>();
            if (hVLayoutGroup != null)
            {
                childSpacingX = hVLayoutGroup.spacing;
            }

            hVLayoutGroup = scroller.content.GetComponent<VerticalLayoutGroup>();
            if (hVLayoutGroup != null)
            {
                childSpacingY = hVLayoutGroup.spacing;
            }

            // Checked last, so a GridLayoutGroup's spacing overrides any value set above.
            GridLayoutGroup gridLayout = scroller.content.GetComponent<GridLayoutGroup>();
            if (gridLayout != null)
            {
                childSpacingX = gridLayout.spacing.x;
                childSpacingY = gridLayout.spacing.y;
            }

            // Determine actual position of item relative to the parent scroll rect control
            float itemX_min = rt.localPosition.x + rt.rect.min.x + scroller.content.localPosition.x - childSpacingX;
            // The bounds are widened by one spacing on each side, so scrolling also brings the gap
            // next to the item into view. Adding the item's and the content's local positions
            // gives viewport-space bounds when the item sits directly under content and content
            // directly under the viewport.
            float itemX_max = rt.localPosition.x + rt.rect.max.x + scroller.content.localPosition.x + childSpacingX;

            // Scroll so as to ensure the item is visible
            if (itemX_min < scroller.viewport.rect.min.x)
            {
                // The item is outside of the left edge of the visible area. We must scroll so the item will be within the visible area.
                float totalScrollableArea = scroller.content.rect.width - scroller.viewport.rect.width;
                // The overflow is converted into normalized units by dividing by how far the
                // content can move. Example: content 1000 wide and viewport 400 leave 600 to
                // scroll; itemX_min at -60 with the viewport's min at 0 gives -60/600 = -0.1,
                // which moves the position from 0.5 to 0.4.
                float scrollAmountX = (itemX_min - scroller.viewport.rect.min.x) / totalScrollableArea;

                // By default the scroll rect wants to keep no empty area between the edge of the scroll rect and its contained children, 
                // therefore we clamp the value of the new horizontal position rather than letting it fall outside of the rect
                scroller.horizontalNormalizedPosition = Mathf.Max(0, (scroller.horizontalNormalizedPosition + scrollAmountX));
            }
            else if (itemX_max > scroller.viewport.rect.max.x)
            {
                // The item is outside of the right edge of the visible area, must scroll so the item will be within the visible area.
                float totalScrollableArea = scroller.content.rect.width - scroller.viewport.rect.width;
                float scrollAmountX = (itemX_max - scroller.viewport.rect.max.x) / totalScrollableArea;

                // Overflow past the right edge raises the position by the same ratio, capped at 1.
                scroller.horizontalNormalizedPosition = Mathf.Min(1, (scroller.horizontalNormalizedPosition + scrollAmountX));
            }

            // Y repeats the X logic independently, so one call can scroll both axes, though only
            // one edge per axis is corrected.
            float itemY_min = rt.localPosition.y + rt.rect.min.y + scroller.content.localPosition.y - childSpacingY;
            float itemY_max = rt.localPosition.y + rt.rect.max.y + scroller.content.localPosition.y + childSpacingY;
            if (itemY_min < scroller.viewport.rect.min.y)
            {
                // the item is outside of the bottom edge of the visible area, must scroll so the item will be within the visible area.
                float totalScrollableArea = scroller.content.rect.height - scroller.viewport.rect.height;
                // Example: with 600 of scrollable height and the item's bottom 30 below the
                // viewport's bottom, -30/600 = -0.05 lowers verticalNormalizedPosition, which
                // moves toward the content's bottom.
                float scrollAmountY = (itemY_min - scroller.viewport.rect.min.y) / totalScrollableArea;

                scroller.verticalNormalizedPosition = Mathf.Max(0, (scroller.verticalNormalizedPosition + scrollAmountY));
            }
            else if (itemY_max > scroller.viewport.rect.max.y)
            {
                // the item is outside of the top edge of the visible area, must scroll so the item will be within the visible area.
                float totalScrollableArea = scroller.content.rect.height - scroller.viewport.rect.height;
                float scrollAmountY = (itemY_max - scroller.viewport.rect.max.y) / totalScrollableArea;

                scroller.verticalNormalizedPosition = Mathf.Min(1, (scroller.verticalNormalizedPosition + scrollAmountY));
            }
        }

        // Locates the previous active item relative to the given item in the given scroll rect.
        public static GameObject PreviousItem(this ScrollRect scroller, GameObject selection)
        {
            if (selection != null)
            {
                // -1 marks a selection that is not a child of content. The backward loop then
                // starts at -2 and does not run, so null is returned.
                int childIndex = -1;
                for (int i = 0; i < scroller.content.childCount; ++i)
                {
                    if (scroller.content.GetChild(i).gameObject == selection)
                    {
                        childIndex = i;
                        break;
                    }
                }

                if (childIndex < scroller.content.childCount)
                {
                    // Returns the nearest earlier sibling whose own active flag is set
                    // (activeSelf, which ignores parents), skipping inactive ones.
                    for (int i = childIndex - 1; i >= 0; --i)
                    {
                        GameObject child = scroller.content.GetChild(i).gameObject;
                        if (child.activeSelf)
                        {
                            return child;
                        }
                    }
                }
            }

            return null;
        }

        // Locates the next active item relative to the given item in the given scroll rect
        public static GameObject NextItem(this ScrollRect scroller, GameObject selection)
        {
            if (selection != null)
            {
                // If selection is not found, childIndex stays -1, the forward scan starts at index
                // 0, and the first active child of content is returned.
                int childIndex = -1;
                for (int i = 0; i < scroller.content.childCount; ++i)
                {
                    if (scroller.content.GetChild(i).gameObject == selection)
                    {
                        childIndex = i;
                        break;
                    }
                }

                // Returns the nearest later sibling whose own active flag is set, or null when
                // none follows.
                for (int i = childIndex + 1; i < scroller.content.childCount; ++i)
                {
                    GameObject child = scroller.content.GetChild(i).gameObject;
                    if (child.activeSelf)
                    {
                        return child;
                    }
                }
            }

            return null;
        }
    }
}
