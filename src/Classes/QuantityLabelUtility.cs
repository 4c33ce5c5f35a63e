/*
 * Formats and positions quantity labels on item cards. QtyLabelAdjustment turns a quantity into
 * display text and sets the label's left margin, using
 * SetThicknessOfQtyLabelUnderTenThousandBeforeComplete for quantities under 1000.
 * AdjustQtyLabelAfterPicking shifts the margin according to the digit range of the picked
 * quantity. CheckIfItemHasOneLocation counts the entries in the static customer order or transfer
 * order pick lists that share an item's master id.
 */
using Core.Elements;
using Core.Rest;
using Core.ZenLocalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace Core.Classes
{
    public static class QuantityLabelUtility
    {
        /// <summary>
        /// Steps through powers of ten from 1e0 to 1e16. Quantities from 0 up to below 1000 come
        /// back as they are; for example, 50 returns "50" at the 1e1 step. Quantities from 1000 up
        /// to below 1e19 become whole thousands plus "K+": 25400 gives "25K+" and 2500000 gives
        /// "2500K+". Negative values, NaN and anything larger return "-".
        /// </summary>
        public static string QtyLabelAdjustment(ItemCardLabel QtyLabel, double qty)
        {
            string[] prefixes = { "1e0", "1e1", "1e2", "1e3", "1e4", "1e5", "1e6", "1e7", "1e8", "1e9", "1e10", "1e11", "1e12", "1e13", "1e14", "1e15", "1e16", "1e17" };
            double stringValue = -1;

            // The loop stops one entry short, so 1e17 is never tried.
            for (int i = 0; i < prefixes.Length - 1; i++)
            {
                try
                {
                    stringValue = double.Parse(prefixes[i]);
                }
                catch (Exception)
                {
                    ;
                }
                double value = (qty / stringValue);

                // The first three steps (1, 10 and 100) cover quantities below 1000. The later
                // steps start at 1000.
                if (stringValue != -1 && i < 3)
                {
                    if (value < 10 && value >= 0)
                    {
                        SetThicknessOfQtyLabelUnderTenThousandBeforeComplete(QtyLabel, qty);
                        return qty.ToString();
                    }
                }
                else if (stringValue != -1 && stringValue > 2)
                {
                    if (value < 1000 && value >= 1)
                    {
                        Math.Truncate(value);
                        QtyLabel.Margin = new Thickness(10, 0, 0, 0);
                        return Math.Truncate(qty / 1000).ToString() + "K+";
                    }
                }
            }

            return "-";
        }

        /// <summary>
        /// The left margin shrinks as the digit count grows: 35 under 10, 30 under 100, and 20 for
        /// anything larger.
        /// </summary>
        public static void SetThicknessOfQtyLabelUnderTenThousandBeforeComplete(ItemCardLabel QtyLabel, double value)
        {
            if (value < 10)
                QtyLabel.Margin = new Thickness(35, 0, 0, 0);
            else if (value < 100)
                QtyLabel.Margin = new Thickness(30, 0, 0, 0);
            else if (value < 1000)
                QtyLabel.Margin = new Thickness(20, 0, 0, 0);
            else
                QtyLabel.Margin = new Thickness(20, 0, 0, 0);
        }

        /// <summary>
        /// pickQty chooses the band. When qty reaches that band's upper bound, the label moves a
        /// little further left: 18 instead of 20, 8 instead of 10, or -5 instead of 0. A pickQty
        /// below 10, from 1000000 up, or negative falls back to margins based on qty.
        /// </summary>
        public static void AdjustQtyLabelAfterPicking(ItemCardLabel QtyLabel, double pickQty, double qty)
        {
            if (pickQty < 100 && pickQty >= 10)
            {
                QtyLabel.Margin = new Thickness(20, 0, 0, 0);
                if (qty >= 100)
                    QtyLabel.Margin = new Thickness(18, 0, 0, 0);
            }
            else if (pickQty < 1000 && pickQty >= 10)
            {
                QtyLabel.Margin = new Thickness(10, 0, 0, 0);
                if (qty >= 1000)
                    QtyLabel.Margin = new Thickness(8, 0, 0, 0);
            }
            else if (pickQty < 100000 && pickQty >= 10)
            {
                QtyLabel.Margin = new Thickness(0, 0, 0, 0);
                if (qty >= 100000)
                    QtyLabel.Margin = new Thickness(-5, 0, 0, 0);
            }
            else if (pickQty < 1000000 && pickQty >= 10)
            {
                QtyLabel.Margin = new Thickness(-10, 0, 0, 0);
            }
            else //Becomes undetermined in positioning
            {
                SetThicknessOfQtyLabelUnderTenThousandBeforeComplete(QtyLabel, qty);
            }
        }

        /// <summary>
        /// Returns a count, not a flag; 1 means the item has a single carousel entry. The customer
        /// order argument wins if both are given, and with neither the result is 0.
        /// </summary>
        public static int CheckIfItemHasOneLocation(CustomerOrderItemAllocation customerOrderItemAllocation = null, TransferOrderItemAllocation transferOrderItemAllocation = null)
        {
            int OccurencesOfItemInCarousel = 0;

            if (customerOrderItemAllocation != null)
            {
                foreach (CustomerOrderItemAllocation coItem in PickCOPage.CustomerOrderItemList._Items)
                {
                    if (coItem.ItemMaster.IMasterId == customerOrderItemAllocation.ItemMaster.IMasterId)
                        OccurencesOfItemInCarousel++;
                }
            }
            else if (transferOrderItemAllocation != null)
            {
                foreach (TransferOrderItemAllocation toItem in PickTOPage.TransferOrderItemList._Items)
                {
                    if (toItem.ItemMaster.IMasterId == transferOrderItemAllocation.ItemMaster.IMasterId)
                        OccurencesOfItemInCarousel++;
                }
            }
            

            return OccurencesOfItemInCarousel;
        }
    }
}
