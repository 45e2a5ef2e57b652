/*
 * Drives a DataGrid through StandInHost frames and checks what it builds. It covers cells made
 * from a template child or a prefab, with their names, data and child order, and the grid's size
 * taken from its GridLayoutGroup. It also covers single and multi selection with the
 * onSelectionChanged arguments, and the colors a cell's SelectableGraphic shows. MakeGrid and
 * MakeCell build the scene each test starts from. Changes to datalist or pointer state are checked
 * after Frames.Run, since the tests expect the grid and cells to apply them on a frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UGUIExt;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	public class DataGridTests
	{
		/// <summary>
		/// Only button is set; the pointer test expects a Right click to count for nothing.
		/// </summary>
		static readonly PointerEventData Left = new PointerEventData { button = PointerEventData.InputButton.Left };
		static readonly PointerEventData Right = new PointerEventData { button = PointerEventData.InputButton.Right };

		/// <summary>A cell as a scene holds it: Graphic, SelectableGraphic and the cell on one GameObject.</summary>
		static GameObject MakeCell(string name)
		{
			// RawImage is the Graphic whose color ColorOf reads, and SelectableGraphic holds the
			// colors each state is compared against.
			GameObject go = new GameObject(name, typeof(RectTransform), typeof(RawImage), typeof(SelectableGraphic));
			// The cell's graphicGroup holds its own SelectableGraphic, so the state colors checked
			// below land on this GameObject's RawImage.
			go.AddComponent<AbstractCell>().graphicGroup = new[] { go.GetComponent<SelectableGraphic>() };
			return go;
		}

		/// <summary>A grid with one template cell child, as a scene would hold it.</summary>
		static DataGrid MakeGrid()
		{
			GameObject go = new GameObject("Grid", typeof(RectTransform));
			// The tests expect the grid to use this child as its first cell, which is why child 0
			// lacks the prefab's MeshRenderer in the prefab test.
			MakeCell("Template").transform.SetParent(go.transform, false);
			return go.AddComponent<DataGrid>();
		}

		/// <summary>
		/// Unity's GetComponentsInChildren skips inactive objects by default, so hidden cells drop
		/// out of this list while staying children of the grid.
		/// </summary>
		static AbstractCell[] Cells(DataGrid grid) { return grid.GetComponentsInChildren<AbstractCell>(); }

		static Color ColorOf(AbstractCell cell) { return cell.GetComponent<Graphic>().color; }

		[Fact]
		public void ShowsADataListInCellsAndPadsCutsHidesOrDestroysThem()
		{
			DataGrid grid = MakeGrid();
			grid.datalist = new object[] { "a", "b", "c" };
			Frames.Run(1);
			AbstractCell[] cells = Cells(grid);
			Assert.Equal(new[] { "Cell_0", "Cell_1", "Cell_2" }, cells.Select(c => c.name));
			Assert.Equal(new object[] { "a", "b", "c" }, cells.Select(c => c.data));
			Assert.Equal(cells.Select(c => c.transform), Enumerable.Range(0, 3).Select(i => grid.transform.GetChild(i)));

			// Shrinking to one item leaves one visible cell but keeps all three children, with
			// reserveCellInstance at its default.
			grid.datalist = new object[] { "x" };
			Frames.Run(1);
			Assert.Single(Cells(grid));
			Assert.Equal(3, grid.transform.childCount);

			// With reserved instances off and a minimum of 3, two items are padded with a null
			// third, whose cell is disabled and shows disabledColor.
			grid.reserveCellInstance = false;
			grid.minimumDataLength = 3;
			grid.datalist = new object[] { "p", "q" };
			Frames.Run(2);
			Assert.Equal(new object[] { "p", "q", null }, Cells(grid).Select(c => c.data));
			Assert.False(Cells(grid)[2].enabled);
			Assert.Equal(Cells(grid)[2].GetComponent<SelectableGraphic>().disabledColor, ColorOf(Cells(grid)[2]));

			grid.minimumDataLength = 0;
			// maximumDataLength 2 cuts a three-item list, and the datalist getter returns the cut
			// list.
			grid.maximumDataLength = 2;
			grid.datalist = new object[] { "a", "b", "c" };
			Frames.Run(1);
			Assert.Equal(2, grid.datalist.Length);
			// Without reserved instances, the surplus cell is destroyed, leaving one child.
			grid.datalist = new object[] { "a" };
			Frames.Run(1);
			Assert.Equal(1, grid.transform.childCount);
			grid.datalist = new object[0];
			Frames.Run(1);
			grid.datalist = new object[] { "b" };
			Frames.Run(1);
			Assert.Equal(new object[] { "b" }, Cells(grid).Select(c => c.data));
		}

		[Fact]
		public void MakesNewCellsFromThePrefabPathAndSizesItselfFromTheLayout()
		{
			// Only the template exists at first, so cells 1 and 2 come from the prefab at
			// prefabPath while cell 0 reuses the template.
			DataGrid grid = MakeGrid();
			GameObject prefab = MakeCell("WideCell");
			prefab.AddComponent<MeshRenderer>();
			StandInHost.AddResource("ui/wide_cell", prefab);
			grid.prefabPath = "ui/wide_cell";
			grid.resizeable = true;
			GridLayoutGroup layout = grid.GetComponent<GridLayoutGroup>();
			layout.cellSize = new Vector2(30, 20);
			layout.spacing = new Vector2(2, 4);
			layout.constraintCount = 2;
			grid.datalist = new object[] { 1, 2, 3 };
			Frames.Run(1);
			Assert.Null(grid.transform.GetChild(0).GetComponent<MeshRenderer>());
			Assert.NotNull(grid.transform.GetChild(1).GetComponent<MeshRenderer>());
			Assert.NotNull(grid.transform.GetChild(2).GetComponent<MeshRenderer>());
			// Width (30 + 2) * 2 - 2 = 62; three items in two columns make (3 + 2 - 1) / 2 = 2
			// rows, so height (20 + 4) * 2 - 4 = 44.
			Assert.Equal(new Vector2(62, 44), grid.size);
		}
	
		[Fact]
		public void SelectsByClickAndByCodeInSingleMode()
		{
			DataGrid grid = MakeGrid();
			List<string> events = new List<string>();
			// Logged as old > new : the fourth argument, False for a click and True for a change
			// made in code.
			grid.onSelectionChanged += (g, old, now, code) => events.Add(string.Join(",", old) + ">" + string.Join(",", now) + ":" + code);
			grid.datalist = new object[] { "a", "b", "c" };
			Frames.Run(1);
			Cells(grid)[1].OnPointerClick(Left);
			grid.selectedIndex = 2;
			grid.selectedItem = "a";
			// Index 5 is past the three items, so no event is raised and item a stays selected.
			grid.selectedIndex = 5;
			Assert.Equal(new[] { "-1>1:False", "1>2:True", "2>0:True" }, events);
			Assert.Equal("a", grid.selectedItem);

			// Under Reverse, clicking the selected cell deselects it: the new array is empty and
			// selectedIndex becomes -1.
			grid.sameSelectedType = DataGrid.SameSelectedTypeEnum.Reverse;
			Cells(grid)[0].OnPointerClick(Left);
			Assert.Equal("0>:False", events.Last());
			Assert.Equal(-1, grid.selectedIndex);

			grid.selectedIndex = 1;
			events.Clear();
			// Reset clears data and cells without an event, and the next list starts with nothing
			// selected.
			grid.Reset();
			Assert.Empty(events);
			Assert.Null(grid.datalist);
			Assert.Empty(Cells(grid));
			grid.datalist = new object[] { "a", "b", "c" };
			Frames.Run(1);
			Assert.Equal(-1, grid.selectedIndex);
			Assert.DoesNotContain(Cells(grid), c => c.selected);
		}

		[Fact]
		public void AddsAndRemovesIndexesInMultiMode()
		{
			DataGrid grid = MakeGrid();
			grid.selectionType = DataGrid.SelectionTypeEnum.Multi;
			grid.sameSelectedType = DataGrid.SameSelectedTypeEnum.Reverse;
			int[] lastNew = null;
			grid.onSelectionChanged += (g, old, now, code) => lastNew = now;
			grid.datalist = new object[] { "a", "b", "c" };
			Frames.Run(1);
			// Index 7 has no item and is dropped; the click appends 0, so indexes keep the order
			// they were chosen in.
			grid.selectedIndexes = new[] { 2, 7 };
			Cells(grid)[0].OnPointerClick(Left);
			Assert.Equal(new[] { 2, 0 }, lastNew);
			Assert.Equal(new object[] { "c", "a" }, grid.selectedItems);
			Assert.Equal(new[] { "c", "a" }, grid.GetSelectedItems<string>());
			Cells(grid)[2].OnPointerClick(Left);
			Assert.Equal(new[] { 0 }, grid.selectedIndexes);
			// In Multi mode, setting selectedItems adds index 1 to the selection rather than
			// replacing it.
			grid.selectedItems = new object[] { "b" };
			Assert.Equal(new[] { 0, 1 }, grid.selectedIndexes);
			// A one-item list keeps only the selected indexes it still covers.
			grid.datalist = new object[] { "a" };
			Assert.Equal(new object[] { "a" }, grid.selectedItems);
		}

		[Fact]
		public void ShowsACellsPointerStateAndClicksOnlyWithTheLeftButton()
		{
			DataGrid grid = MakeGrid();
			grid.datalist = new object[] { "a", null };
			Frames.Run(2);
			AbstractCell cell = Cells(grid)[0];
			SelectableGraphic look = cell.GetComponent<SelectableGraphic>();
			int clicks = 0;
			cell.onClick += c => clicks++;

			cell.OnPointerEnter(Left);
			Frames.Run(1);
			Assert.Equal(look.rolloverColor, ColorOf(cell));
			grid.selectedIndex = 0;
			Frames.Run(1);
			Assert.Equal(look.selectedColor, ColorOf(cell));
			// The button is down only while OnPointerDown runs, yet the pressed color still shows
			// on the next frame.
			StandInHost.SetMouseButton(0, true);
			cell.OnPointerDown(Left);
			StandInHost.SetMouseButton(0, false);
			Frames.Run(1);
			Assert.Equal(look.pressedColor, ColorOf(cell));
			cell.OnPointerUp(Left);
			cell.OnPointerClick(Left);
			// The right click is not counted, and once the pointer is up the selected color
			// returns.
			cell.OnPointerClick(Right);
			Frames.Run(1);
			Assert.Equal(1, clicks);
			Assert.Equal(look.selectedColor, ColorOf(cell));
			cell.OnPointerExit(Left);
			grid.selectedIndex = -1;
			Frames.Run(1);
			Assert.Equal(look.normalColor, ColorOf(cell));

			// The cell holding null ignores hover and clicks and shows disabledColor.
			AbstractCell empty = Cells(grid)[1];
			empty.onClick += c => clicks++;
			empty.OnPointerEnter(Left);
			empty.OnPointerClick(Left);
			Frames.Run(1);
			Assert.Equal(1, clicks);
			Assert.Equal(look.disabledColor, ColorOf(empty));
		}
	}
}
