-- Sample data: categories, products, news, a review, a user (demo / demo123) and an admin (admin / admin123).
INSERT INTO AClass (AClassName) VALUES ('书籍'), ('数码');
INSERT INTO BClass (BClassName, AClassName) VALUES ('小说', '书籍'), ('计算机', '书籍'), ('手机', '数码'), ('相机', '数码');
INSERT INTO Product (PName, BClassNmae, PPrice, PMemberPrice, PStock, PClick, PDetail, Detail1, Detail2, Detail3, Detail4) VALUES
  ('三体', '小说', 39.00, 35, 50, 12, '刘慈欣的科幻小说。', '作者：刘慈欣', '重庆出版社', '平装', '2008年'),
  ('红楼梦', '小说', 59.00, 50, 20, 8, '中国古典小说。', '作者：曹雪芹', '人民文学出版社', '平装', '1996年'),
  ('Nokia 3310 手机', '手机', 299.00, 280, 15, 30, '经典手机，待机时间长。', '颜色：蓝色', '电池：900mAh', '', ''),
  ('Canon 相机 EOS', '相机', 4599.00, 4399, 5, 21, '单反相机。', '像素：2400万', '', '', ''),
  ('Kodak 相机 胶片', '相机', 199.00, 180, 0, 3, '已售完。', '', '', '', ''),
  ('旧款样品', NULL, 10.00, 9, 3, 0, '不再销售的样品。', '', '', '', '');
INSERT INTO Product (PName, BClassNmae, PPrice, PMemberPrice, PStock, PClick, PDetail)
  SELECT 'C# 编程 第' || i || '版', '计算机', 60 + i, 50 + i, 10, i, 'C# 入门教程。' FROM generate_series(1, 11) AS i;
INSERT INTO News (NewsTitle, NewsType, NewsContent) VALUES
  ('本店开业', 1, '欢迎光临本店！会员购物享受会员价。'),
  ('相机八折促销', 2, '本周相机全场八折。'),
  ('旧闻', 1, '这条新闻可以删除。');
INSERT INTO ReView (ProductId, GuestName, GuestContent) VALUES (1, '张三', '很好看的书。');
INSERT INTO Users (UserName, Pwd, Question, Answer, Name, sex, Phone, Email, Address, Post) VALUES
  ('demo', 'demo123', '我的城市', '北京', '李四', '男', '010-12345678', 'demo@example.com', '北京市海淀区', '100080');
INSERT INTO Admins (name, password) VALUES ('admin', 'admin123');
