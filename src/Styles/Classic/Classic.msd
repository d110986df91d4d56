galneVex style: Classic
