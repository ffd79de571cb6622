namespace DeliveryMobile
{
    /// <summary>
    /// Тип заказа
    /// </summary>
    public static class OrderType
    { 
        /// <summary>
        /// These are mutable static fields rather than constants. They can't be used as case labels
        /// in a switch, and any code can reassign them for the whole process.
        /// </summary>
        public static int Unknown = 0;                 //Неопределенный
        public static int FastFoodOrder = 1;           //Онлайн заказ ФастФуд
        public static int TableServiceOrder = 2;       //Он-лайн-заказ столика с обслуживанием	
        public static int DeliveryOrder = 3;           //Заказ доставки еды	
        public static int SelfServiceOrder = 4;        //Онлайн-заказ самообслуживания	
        public static int Document = 5;                //Документ	
        public static int PetroleumOrder = 6;          //Заправка
        public static int BanquetOrder = 7;            //Онлайн заказ банкетный
    }
}
