/*
 * Holds the in-memory settings model as static lists of banks and features, which group items, and
 * each item offers selectable options identified by hex tag strings. Every lookup scans its list
 * in order, compares names with a case-sensitive ==, and returns the first match or null.
 * Feature.SetItemValue pushes one bit mask down to each of its items, and each item keeps the
 * largest option tag whose bits all appear in that mask. GetFixValue ANDs the item tags back into
 * one number. Item.Value holds the text that GarvatoModule reads from and writes to the device.
 */
using System;
using System.Collections.Generic;

namespace PCSetup
{
    /// <summary>
    /// PCSetup Bank 
    /// </summary>
    public class Bank
    {
        /// <summary>
        /// 获取报存的银行
        /// </summary>
        public static List<Bank> Banks = new List<Bank>();

        #region 属性
        private List<Item> _items;
        public List<Item> Items
        {
            get { return _items; }
            set { _items = value; }
        }
        private string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
	    #endregion
        /// <summary>
        /// 完造始化数据集
        /// </summary>
        public Bank() 
        {
            // Items starts as an empty list, so lookups and the bank loops in GarvatoModule can
            // iterate it at once.
            this.Items = new List<Item>();  
        }
        /// <summary>
        /// 返回对应银行
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        public static Bank GetBank(string Name)
        {
            // When two banks share a name, the one earlier in Banks is returned.
            for (int i = 0; i < Bank.Banks.Count; i++)
            {
                if (Bank.Banks[i].Name == Name)
                    return Bank.Banks[i];
            }
            return null;
        }
        /// <summary>
        /// 根据ITEM的名称返回对应的Item对象
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        public Item GetItem(string Name)
        {
            // When two items share a name, the earlier one is returned; an unknown name gives
            // null.
            for (int i = 0; i < this.Items.Count; i++)
            {
                if(this.Items[i].Name==Name)
                    return this.Items[i]; 
            }
            return null;
        }
    }
    /// <summary>
    /// 功能类
    /// </summary>
    public class Feature
    {
        /// <summary>
        /// Process-wide list that GetFeature searches; it starts empty.
        /// </summary>
        public static  List<Feature> Features=new List<Feature>();
        #region 属性
        private string _featureName;
        public string FeatureName
        {
            get { return _featureName; }
            set { _featureName = value; }
        }

        
        private List<Item> _items;
        public List<Item> Items
        {
            get { return _items; }
            set { _items = value; }
        }

        private int _value;
        public int Value
        {
            get { return _value; }
            set { _value = value; }
        }
        #endregion
        /// <summary>
        /// 功能初始化
        /// </summary>
        public Feature()
        {
            Items = new List<Item>();
        }
        /// <summary>
        /// Returns the first feature whose FeatureName equals Name, or null.
        /// </summary>
        public static Feature GetFeature(string Name)
        {
            for (int i = 0; i < Feature.Features.Count; i++)
            {
                if(Feature.Features[i].FeatureName==Name)
                    return Feature.Features[i];
            }
            return null;
        }
        //获取功能的修正值
        public int GetFixValue()
        {
            int Result = 0;
            // Each Tag is parsed as hex and ANDed, so only bits set in every tag survive: tags
            // "0C" and "0A" give 0x08. No items gives 0, and an empty or non-hex tag throws
            // FormatException.
            for (int i = 0; i < this.Items.Count; i++)
            {
                if (i == 0)
                    Result = Convert.ToInt32("0x" + this.Items[i].Tag, 16);
                else
                    Result &= Convert.ToInt32("0x" + this.Items[i].Tag, 16);
            }
            return Result;
        }
        /// <summary>
        /// 设置ITEM的值
        /// </summary>
        /// <param name="value"></param>
        public void SetItemValue(int value)
        {
            // Every item picks its own option from the same mask; see Item.SetSelItemValue.
            for (int i = 0; i < this.Items.Count; i++)
            {
                this.Items[i].SetSelItemValue(value);
            }
        }
    }
    /// <summary>
    /// 单元项
    /// </summary>
    public class Item
    {
        #region 属性
        private string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        private string _text;
        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }
        private string _Tag;
        public string Tag
        {
            get { return _Tag; }
            set { _Tag = value; }
        }
        private string _Feature;
        public string Feature
        {
            get { return _Feature; }
            set { _Feature = value; }
        }
        private string _Value;
        public string Value
        {
            get { return _Value; }
            set { _Value = value; }
        }
        /// <summary>
        /// Options the item can take; each Tag is a hex string that SetSelItemValue and GetMaxTag
        /// parse.
        /// </summary>
        public List<SelectItem> SelectItems;
        #endregion
        /// <summary>
        /// ITEM 初始化
        /// </summary>
        public Item()
        {
            SelectItems = new List<SelectItem>();
        }
        /// <summary>
        /// 返回对应的Item
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        public SelectItem GetSelectItem(string Name)
        {
            for (int i = 0; i < this.SelectItems.Count; i++)
            {
                if (this.SelectItems[i].Name == Name)
                    return this.SelectItems[i];
            }
            return null;
        }
        /// <summary>
        /// 设置Value的
        /// </summary>
        /// <param name="value"></param>
        public void SetSelItemValue(int value)
        {
            // Starts at "00", so when no option's bits are all inside the mask, the item's value
            // is "00".
            this.Value = "00";
            int Max = 0;
            bool IsEnable = false;
            int Current;
            int ITemVal;
            foreach (SelectItem Item in this.SelectItems)
            {
                // An option with the text "N/A" ends the scan at once, leaving whatever Value was
                // already chosen.
                if (Item.Text == "N/A")
                    return;
                // Tags must be hex that fits in a 16-bit signed integer, or the conversion throws.
                ITemVal = Convert.ToInt16("0x" + Item.Tag, 16);
                // After a match, options whose tag is below the largest tag seen so far are
                // skipped.
                if ((ITemVal < Max) && (IsEnable))
                    continue;
                if (ITemVal > Max)
                    Max = ITemVal;
                Current = value & ITemVal;
                // Example with mask 0x06 and tags "00", "02", "06": "00" matches, then 6&2=2 picks
                // "02", then 6&6=6 picks "06". With mask 0x02, 2&6=2 is not 6, so the result stays
                // "02".
                if (Current == ITemVal)
                {
                    IsEnable = true;
                    this.Value = Item.Tag;
                }
            }
        }
        /// <summary>
        /// 获取Item中最大的值
        /// </summary>
        /// <returns></returns>
        public string GetMaxTag()
        {
            // Starts from 0, so an empty list returns "00" and tags are treated as non-negative.
            int value=0;
            int value1;
            foreach (SelectItem TempItem in this.SelectItems)
            {
                value1=Convert.ToInt16( "0x"+ TempItem.Tag.ToString(),16);
                if (value < value1)
                    value=value1;
            }
            // Formats as uppercase hex with at least two digits: a largest tag of 0x1F gives "1F"
            // and 0x5 gives "05".
            return Convert.ToString(value,16).PadLeft(2,'0').ToUpper();
        }
    }

    /// <summary>
    /// One selectable option, with Text for display and Tag holding its hex bit value.
    /// </summary>
    public class SelectItem
    {
        #region 属性
        private string _text;
	    public string Text
	    {
		    get { return _text;}
		    set { _text = value;}
	    }
        private string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        private string _tag;
        public string Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }
         #endregion
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public SelectItem()
        {
             
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="caption"></param>
        public    SelectItem(string tag,string caption)
        {
            // This constructor leaves Name null, so GetSelectItem finds the option by name only
            // after Name is set.
            this.Text = caption;
            this.Tag = tag;
        }
    }
}
