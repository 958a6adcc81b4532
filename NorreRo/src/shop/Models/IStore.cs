using System.Collections.Generic;

namespace Shop.Models
{
    public interface IStore<T>
    {
        void Add(object o);
        void Delete(int id);
        void Edit(object o);
        object Search(object o); //لعمل بحث 
        List<T> viewall();
        object Details(int id); //لانها عامه فسنستخدم الكائن اوبجكت ولا نميز بين نوع الايدي ليكون عام لان الباسكت يحتاج الى ايدي من نوج مختلف للمنتج انت وللاوردر
    }
}
